using System;
using System.Diagnostics;

namespace TorleTo.DataProcessing
{
    public struct RouteProgressTimeStamp
    {
        public RouteProgressTimeStamp(long frames, long ticks)
            : this()
        {
            Frames = frames;
            Ticks = ticks;
        }

        /// <summary>
        /// Frames at time of recording.
        /// </summary>
        public long Frames
        {
            get;
            private set;
        }

        /// <summary>
        /// Ticks at time of recording.
        /// </summary>
        public long Ticks
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of ticks per second.
        /// </summary>
        public static long Resolution
        {
            get
            {
                return Stopwatch.Frequency;
            }
        }

        public override string ToString()
        {
            // Seconds are ticks divided by Stopwatch.Frequency; with 10,000,000 ticks per second,
            // 25,000,000 ticks prints as "120 @ 2.5 s (25000000)" for 120 frames.
            return String.Format("{0} @ {1} s ({2})", Frames, (double)Ticks / (double)Resolution, Ticks);
        }
    }

    public class ProgressUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Number of frames that have been stored.
        /// </summary>
        public long FramesStored { get; set; }

        /// <summary>
        /// Number of frames that have not been stored.
        /// </summary>
        public long FramesNotStored { get; set; }

        /// <summary>
        /// Number of intermediate frames that have been stored.
        /// </summary>
        public long IntermediateFramesStored { get; set; }

        /// <summary>
        /// Number of intermediate frames that have not been stored.
        /// </summary>
        public long IntermediateFramesNotStored { get; set; }

        /// <summary>
        /// Frame count and stopwatch ticks of when this occurred.
        /// </summary>
        public RouteProgressTimeStamp TimeStamp { get; set; }
    }
}
