/*
 * Checks paired region formats and cropping areas and turns each pair into byte offsets and sizes
 * for cutting that area out of an input buffer in which the regions follow one another, each
 * taking Stride bytes. Create pairs the two sequences by position and rejects empty input, nulls,
 * unequal counts and areas past a region's right or bottom edge. It then walks the pairs while
 * accumulating each region's start offset. All offsets and sizes are in bytes, using the pixel
 * size of the first region's format for every pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Represents valid pairs of <see cref="RegionDataFormat"/> and
    /// <see cref="CroppingArea"/>. I.e. They act as correct inputs for a
    /// defferent <see cref="CroppingRegionFilterImplementor"/>.
    /// </summary>
    internal sealed class ValidCroppingArea
    {
        static public ReadOnlyCollection<ValidCroppingArea> Create(
            IEnumerable<RegionDataFormat> regionFormats,
            IEnumerable<CroppingArea> areas
        )
        {
            if (regionFormats == null)
                throw new ArgumentNullException("regionFormats");
            if (areas == null)
                throw new ArgumentNullException("areas");

            // Zip is lazy and stops at the shorter input, so each later Any, Count and the loop
            // enumerate both sequences again, and a length mismatch only shows in the count check
            // below.
            var pairs = regionFormats
                .Zip(
                    areas,
                    (f, a) => Tuple.Create(f, a));

            // Either input being empty leaves no pairs.
            if (pairs.Any() == false)
            {
                throw new ArgumentException(
                    "No region formats or cropping areas.");
            }
            if (pairs.Any(p => p.Item1 == null || p.Item2 == null))
            {
                throw new ArgumentException(
                    "Region formats or cropping areas cannot contain any nulls.");
            }
            int area_count = pairs.Count();
            if (area_count != regionFormats.Count() ||
                area_count != areas.Count())
            {
                throw new ArgumentException(
                    "Cropping areas must be one-to-one with region formats.",
                    "areas");
            }
            if (pairs.Any(p => OutOfBounds(p.Item1, p.Item2)))
            {
                throw new ArgumentException(
                    "A cropping area is out-of-bounds of the region format.",
                    "areas");
            }

            var validAreas = new List<ValidCroppingArea>();

            // Pixel size is taken once from the first region and applied to every region.
            int pixelSize =
                PixelDataFormatInfo.Get(regionFormats.First().PixelFormat).Size;
            int initialInputOffset = 0;
            foreach (var tpl in pairs)
            {
                RegionDataFormat rFormat = tpl.Item1;
                CroppingArea area = tpl.Item2;

                // Start of the area's first pixel: region width 100, 2-byte pixels and an area at
                // X 10, Y 5 in the first region give (5 * 100 + 10) * 2 = 1020.
                int inputOffset =
                    initialInputOffset + (area.Y * rFormat.Width + area.X) * pixelSize;
                int inputRowSize = rFormat.Width * pixelSize;
                // Padding between the end of the region's data and the next region; its absolute
                // offset is recorded only when there is padding, otherwise 0.
                int inputRegionExtraSize = rFormat.Stride - rFormat.Size;
                int inputRegionExtraOffset =
                    inputRegionExtraSize != 0 ? initialInputOffset + rFormat.Size : 0;
                // A 20 by 4 area of 2-byte pixels gives 40 bytes per row and 160 in all.
                int croppedRowSize = area.Width * pixelSize;
                int croppedSize = croppedRowSize * area.Height;
                // Equal widths force X to 0 after the bounds check, so the cropped rows sit back
                // to back in the input.
                bool isContiguous = rFormat.Width == area.Width;
                validAreas.Add(new ValidCroppingArea(
                    rFormat,
                    area,
                    inputOffset,
                    inputRowSize,
                    inputRegionExtraSize,
                    inputRegionExtraOffset,
                    croppedRowSize,
                    croppedSize,
                    isContiguous));

                // The next region starts a full stride later.
                initialInputOffset += rFormat.Stride;
            }
            return validAreas.AsReadOnly();
        }

        /// <summary>
        /// Input region.
        /// </summary>
        public RegionDataFormat RegionFormat { get; private set; }

        /// <summary>
        /// Sampling area against the <see cref="RegionFormat"/>.
        /// </summary>
        public CroppingArea Area { get; private set; }

        /// <summary>
        /// Byte offsets and sizes computed by Create for this pair.
        /// </summary>
        internal int InputOffset { get; private set; }
        internal int InputRowSize { get; private set; }
        internal int InputRegionExtraSize { get; private set; }
        internal int InputRegionExtraOffset { get; private set; }
        internal int CroppedRowSize { get; private set; }

        /// <summary>
        /// Cropped area bytes.
        /// </summary>
        internal int CroppedSize { get; private set; }

        internal bool IsContiguous { get; private set; }

        private ValidCroppingArea(
            RegionDataFormat regionFormat,
            CroppingArea area,
            int inputOffset,
            int inputRowSize,
            int inputRegionExtraSize,
            int inputRegionExtraOffset,
            int croppedRowSize,
            int croppedSize,
            bool isContiguous)
        {
            RegionFormat = regionFormat;
            Area = area;
            InputOffset = inputOffset;
            InputRowSize = inputRowSize;
            InputRegionExtraSize = inputRegionExtraSize;
            InputRegionExtraOffset = inputRegionExtraOffset;
            CroppedRowSize = croppedRowSize;
            CroppedSize = croppedSize;
            IsContiguous = isContiguous;
        }

        /// <summary>
        /// Does not consider pixelformat-specific requirements.
        /// e.g. A 10bpp region needs an area byte width to be a multiple of 3.
        /// </summary>
        static private bool OutOfBounds(
            RegionDataFormat regionFormat,
            CroppingArea area)
        {
            // Only the right and bottom edges are compared: region width 100 with X 90 and width
            // 20 gives 110 > 100, so the area is rejected.
            return area.X + area.Width > regionFormat.Width ||
                area.Y + area.Height > regionFormat.Height;
        }
    }
}
