using System;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// One field of the metadata block that follows the pixel data of each frame. Every field the
    /// library knows is 8 bytes: a 64-bit count or time stamp, or a double.
    /// </summary>
    public class MetadataFormat
    {
        protected MetadataFormat(string tag, int size)
        {
            Tag = tag;
            Size = size;
        }

        /// <summary>
        /// The frame-tracking number (64-bit).
        /// </summary>
        public static MetadataFormat FrameTrackingNumber { get; } = new MetadataFormat("FrameTrackingNumber", 8);

        /// <summary>
        /// The gate delay (double).
        /// </summary>
        public static MetadataFormat GateTrackingDelay { get; } = new MetadataFormat("GateTrackingDelay", 8);

        /// <summary>
        /// The gate width (double).
        /// </summary>
        public static MetadataFormat GateTrackingWidth { get; } = new MetadataFormat("GateTrackingWidth", 8);

        /// <summary>
        /// The modulation phase (double).
        /// </summary>
        public static MetadataFormat ModulationTrackingPhase { get; } = new MetadataFormat("ModulationTrackingPhase", 8);

        /// <summary>
        /// What the field holds.
        /// </summary>
        public string Tag { get; }

        /// <summary>
        /// Bytes of the field.
        /// </summary>
        public int Size { get; }

        public override bool Equals(object obj)
        {
            var other = obj as MetadataFormat;
            return other != null && other.GetType() == GetType() && Tag == other.Tag && Size == other.Size;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Tag, Size);
        }

        public override string ToString()
        {
            return Tag;
        }
    }
}
