using System;
using System.Collections.Generic;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Follows the gate and modulation values of the frames written, to tell whether each
    /// component rises or falls steadily over the file (two or more frames, no reversal).
    /// </summary>
    public class MonotonicDetector
    {
        private class Track
        {
            internal double Last;
            internal int Count;
            internal bool Rising = true;
            internal bool Falling = true;
        }

        private readonly Dictionary<TrackingComponent, Track> tracks_ = new Dictionary<TrackingComponent, Track>();

        public MonotonicDetector(List<TrackingComponent> components)
        {
            foreach (TrackingComponent component in components)
            {
                if (component.Enabled)
                    tracks_[component] = new Track();
            }
        }

        /// <summary>
        /// Reads each component of frame frameIndex of data, at its offset from the end of the
        /// frame's stride.
        /// </summary>
        public void ProcessComponentTracking(byte[] data, int frameIndex, int frameStride)
        {
            foreach (KeyValuePair<TrackingComponent, Track> pair in tracks_)
            {
                double value = BitConverter.ToDouble(data, (frameIndex + 1) * frameStride + pair.Key.Offset);
                Track track = pair.Value;
                if (track.Count > 0)
                {
                    track.Rising &= value >= track.Last;
                    track.Falling &= value <= track.Last;
                }
                track.Last = value;
                track.Count++;
            }
        }

        /// <summary>
        /// Null for a component this detector does not follow.
        /// </summary>
        internal bool? IsMonotonic(TrackingComponent component)
        {
            Track track;
            if (!tracks_.TryGetValue(component, out track))
                return null;
            return track.Count > 1 && (track.Rising || track.Falling);
        }
    }
}
