using System;
using System.Collections.Generic;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The data of one region in a frame: Width by Height pixels, row by row, with no padding, so
    /// <see cref="Stride"/> equals <see cref="Size"/>.
    /// </summary>
    public sealed class RegionDataFormat
    {
        /// <summary>
        /// The data of a readout region: its binned width and height.
        /// </summary>
        public RegionDataFormat(PixelDataFormat pixelFormat, RegionOfInterest region)
            : this(pixelFormat, region.Width / region.XBinning, region.Height / region.YBinning)
        {
        }

        public RegionDataFormat(PixelDataFormat pixelFormat, int width, int height)
        {
            PixelFormat = pixelFormat;
            Width = width;
            Height = height;
            Size = width * height * PixelDataFormatInfo.Get(pixelFormat).Size;
        }

        public PixelDataFormat PixelFormat { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Bytes of pixel data.
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Bytes from the start of this region to the start of the next.
        /// </summary>
        public int Stride
        {
            get { return Size; }
        }

        /// <summary>
        /// Two region formats of the same width and height, whatever their pixel formats.
        /// </summary>
        public static IEqualityComparer<RegionDataFormat> SameLayoutComparer { get; } = new LayoutComparer();

        /// <summary>
        /// A readout region (<see cref="RegionOfInterest"/>) and a region format, or two of either,
        /// with the same binned width and height.
        /// </summary>
        public static IEqualityComparer<object> SameLayoutRegionComparer { get; } = new LayoutComparer();

        public override bool Equals(object obj)
        {
            var other = obj as RegionDataFormat;
            return other != null && PixelFormat == other.PixelFormat && Width == other.Width && Height == other.Height;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PixelFormat, Width, Height);
        }

        public static bool operator ==(RegionDataFormat a, RegionDataFormat b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(RegionDataFormat a, RegionDataFormat b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Compares by binned width and height; as an IEqualityComparer&lt;object&gt; it also serves
        /// as IEqualityComparer&lt;RegionDataFormat&gt;.
        /// </summary>
        sealed class LayoutComparer : IEqualityComparer<object>
        {
            static bool TryGetLayout(object item, out int width, out int height)
            {
                var format = item as RegionDataFormat;
                var region = item as RegionOfInterest;
                width = format != null ? format.Width : region != null ? region.Width / region.XBinning : 0;
                height = format != null ? format.Height : region != null ? region.Height / region.YBinning : 0;
                return format != null || region != null;
            }

            public new bool Equals(object x, object y)
            {
                int xWidth, xHeight, yWidth, yHeight;
                if (!TryGetLayout(x, out xWidth, out xHeight) || !TryGetLayout(y, out yWidth, out yHeight))
                    return ReferenceEquals(x, y);
                return xWidth == yWidth && xHeight == yHeight;
            }

            public int GetHashCode(object obj)
            {
                int width, height;
                return TryGetLayout(obj, out width, out height) ? HashCode.Combine(width, height) : 0;
            }
        }
    }
}
