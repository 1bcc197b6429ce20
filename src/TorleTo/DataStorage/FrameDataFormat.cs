using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The layout of one frame: the regions' pixel data one after another (<see cref="Size"/>
    /// bytes), then the bytes up to <see cref="Stride"/>, which hold the metadata block and any
    /// padding.
    /// </summary>
    public sealed class FrameDataFormat
    {
        /// <summary>
        /// A frame of the regions' data alone.
        /// </summary>
        public FrameDataFormat(PixelDataFormat pixelFormat, RegionOfInterestCollection regions)
            : this(ToRegionFormats(pixelFormat, regions), null, MetadataBlockFormat.Empty)
        {
        }

        public FrameDataFormat(PixelDataFormat pixelFormat, RegionOfInterestCollection regions, int stride)
            : this(ToRegionFormats(pixelFormat, regions), stride, MetadataBlockFormat.Empty)
        {
        }

        public FrameDataFormat(PixelDataFormat pixelFormat, RegionOfInterestCollection regions, int stride, MetadataBlockFormat metadataFormat)
            : this(ToRegionFormats(pixelFormat, regions), stride, metadataFormat)
        {
        }

        /// <summary>
        /// A frame of the given region formats, which share one pixel format.
        /// </summary>
        public FrameDataFormat(IEnumerable<RegionDataFormat> regionFormats, int stride)
            : this(regionFormats.ToList(), stride, MetadataBlockFormat.Empty)
        {
        }

        FrameDataFormat(List<RegionDataFormat> regionFormats, int? stride, MetadataBlockFormat metadataFormat)
        {
            PixelFormat = regionFormats[0].PixelFormat;
            RegionFormats = regionFormats.AsReadOnly();
            Size = regionFormats.Sum(r => r.Stride);
            Stride = stride ?? Size;
            MetadataFormat = metadataFormat;
        }

        public PixelDataFormat PixelFormat { get; }
        public ReadOnlyCollection<RegionDataFormat> RegionFormats { get; }

        /// <summary>
        /// Bytes of pixel data of all regions.
        /// </summary>
        public int Size { get; }

        /// <summary>
        /// Bytes from the start of one frame to the start of the next.
        /// </summary>
        public int Stride { get; }

        public MetadataBlockFormat MetadataFormat { get; }

        /// <summary>
        /// This format with the given parts replaced. A new pixel format or new regions keep the
        /// bytes after the pixel data (metadata and padding) at their length, grown to hold a new
        /// metadata block if it needs more; <paramref name="strideInPixels"/> (the frame stride in
        /// bytes, as RouteDataFormat passes it) sets the stride outright.
        /// </summary>
        public FrameDataFormat With(PixelDataFormat? pixelFormat = null, RegionOfInterestCollection regions = null,
            MetadataBlockFormat metadataBlockFormat = null, int? strideInPixels = null)
        {
            var pixel = pixelFormat ?? PixelFormat;
            var regionFormats = regions != null
                ? ToRegionFormats(pixel, regions)
                : RegionFormats.Select(r => new RegionDataFormat(pixel, r.Width, r.Height)).ToList();
            var metadata = metadataBlockFormat ?? MetadataFormat;
            var trailer = Math.Max(Stride - Size, metadata.Stride);
            return new FrameDataFormat(regionFormats, strideInPixels ?? regionFormats.Sum(r => r.Stride) + trailer, metadata);
        }

        public override bool Equals(object obj)
        {
            var other = obj as FrameDataFormat;
            return other != null && Stride == other.Stride && PixelFormat == other.PixelFormat &&
                   MetadataFormat == other.MetadataFormat && RegionFormats.SequenceEqual(other.RegionFormats);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PixelFormat, Stride, RegionFormats.Count, MetadataFormat);
        }

        public static bool operator ==(FrameDataFormat a, FrameDataFormat b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(FrameDataFormat a, FrameDataFormat b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}] stride {2} {3}", PixelFormat, string.Join(", ", RegionFormats.Select(r => r.Width + "x" + r.Height)),
                Stride, MetadataFormat);
        }

        static List<RegionDataFormat> ToRegionFormats(PixelDataFormat pixelFormat, RegionOfInterestCollection regions)
        {
            return regions.Select(r => new RegionDataFormat(pixelFormat, r)).ToList();
        }
    }
}
