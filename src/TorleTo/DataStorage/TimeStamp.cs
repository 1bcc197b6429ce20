using System;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// A timestamp carried in each frame's trailer: its event tag (e.g. "ExposureStarted"), the
    /// counter ticks per second, the width in bits and the absolute time of counter zero.
    /// </summary>
    public class TimeStamp
    {
        public TimeStamp(string tag, long resolution, int bitDepth, DateTimeOffset dateTimeOffset)
        {
            Tag = tag;
            Resolution = resolution;
            BitDepth = bitDepth;
            this.dateTimeOffset = dateTimeOffset;
        }

        public string Tag { get; }
        public long Resolution { get; }
        internal int BitDepth { get; }
        public DateTimeOffset dateTimeOffset { get; }
    }
}
