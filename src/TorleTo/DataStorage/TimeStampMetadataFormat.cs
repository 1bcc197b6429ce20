using System;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// A 64-bit time stamp field: ticks of <see cref="Resolution"/> per second since
    /// <see cref="Origin"/>. The tag names the event (ExposureStarted, ExposureEnded).
    /// </summary>
    public class TimeStampMetadataFormat : MetadataFormat
    {
        public TimeStampMetadataFormat(string tag, long resolution, DateTimeOffset origin)
            : base(tag, 8)
        {
            Resolution = resolution;
            Origin = origin;
        }

        public long Resolution { get; }
        public DateTimeOffset Origin { get; }

        public override bool Equals(object obj)
        {
            var other = obj as TimeStampMetadataFormat;
            return base.Equals(obj) && Resolution == other.Resolution && Origin == other.Origin;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(base.GetHashCode(), Resolution, Origin);
        }
    }
}
