using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The metadata block after the pixel data of a frame: its fields one after another, in the
    /// order given.
    /// </summary>
    public sealed class MetadataBlockFormat
    {
        readonly List<MetadataFormat> formats_;

        public MetadataBlockFormat(IEnumerable<MetadataFormat> formats)
        {
            formats_ = formats.ToList();
            Size = formats_.Sum(f => f.Size);
        }

        /// <summary>
        /// A block with no fields.
        /// </summary>
        public static MetadataBlockFormat Empty { get; } = new MetadataBlockFormat(Enumerable.Empty<MetadataFormat>());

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
            return other != null && formats_.SequenceEqual(other.formats_);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var format in formats_)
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
            return "[" + string.Join(", ", formats_) + "]";
        }
    }
}
