using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The metadata block after the pixel data of a frame: its fields one after another, in the
    /// order given.
    /// </summary>
    public sealed class MetadataBlockFormat
    {
        public MetadataBlockFormat(IEnumerable<MetadataFormat> formats)
        {
            if (formats == null)
                throw new ArgumentNullException("formats");
            Formats = new ReadOnlyCollection<MetadataFormat>(formats.ToList());
            Size = Formats.Sum(f => f.Size);
        }

        /// <summary>
        /// A block with no fields.
        /// </summary>
        public static MetadataBlockFormat Empty { get; } = new MetadataBlockFormat(Enumerable.Empty<MetadataFormat>());

        public ReadOnlyCollection<MetadataFormat> Formats { get; }

        /// <summary>
        /// Bytes of the fields.
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Bytes the block takes in a frame; the fields are packed, so it equals <see cref="Size"/>.
        /// </summary>
        public int Stride
        {
            get { return Size; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as MetadataBlockFormat;
            return other != null && Formats.SequenceEqual(other.Formats);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var format in Formats)
                hash.Add(format);
            return hash.ToHashCode();
        }

        public static bool operator ==(MetadataBlockFormat a, MetadataBlockFormat b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(MetadataBlockFormat a, MetadataBlockFormat b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return "[" + string.Join(", ", Formats) + "]";
        }
    }
}
