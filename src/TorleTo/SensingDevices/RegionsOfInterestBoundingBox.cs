using System.Linq;

namespace TorleTo.SensingDevices
{
    /// <summary>
    /// The smallest rectangle holding a set of regions, as placed, in data pixels of the first
    /// region's binning. <see cref="IsFilled"/> tells whether the regions tile it exactly, one
    /// binning, no gaps, no overlaps; only then is it the size of an image of their data.
    /// </summary>
    public class RegionsOfInterestBoundingBox
    {
        /// <param name="packing">How the regions' data is laid out; <see cref="RegionsOfInterestPacking.Horizontal"/> is the only layout.</param>
        /// <param name="orientation">The orientation the box is seen in: a quarter turn swaps its width and height; <see cref="ImageOrientation.Unknown"/> leaves it as placed.</param>
        public RegionsOfInterestBoundingBox(RegionOfInterestCollection regions, RegionsOfInterestPacking packing, ImageOrientation orientation)
        {
            if (regions.Count == 0)
                return;

            var first = regions[0];
            var left = regions.Min(r => r.X);
            var top = regions.Min(r => r.Y);
            var width = regions.Max(r => r.X + r.Width) - left;
            var height = regions.Max(r => r.Y + r.Height) - top;

            IsFilled = regions.All(r => r.XBinning == first.XBinning && r.YBinning == first.YBinning) &&
                       regions.Sum(r => (long)r.Width * r.Height) == (long)width * height &&
                       !regions.Where((r, i) => regions.Skip(i + 1).Any(r.Overlaps)).Any();

            var turned = orientation >= ImageOrientation.Normal && orientation <= ImageOrientation.RotateFlipHV &&
                         (orientation & ImageOrientation.Rotate) != 0;
            DataWidth = turned ? height / first.YBinning : width / first.XBinning;
            DataHeight = turned ? width / first.XBinning : height / first.YBinning;
        }

        public bool IsFilled { get; }
        public int DataWidth { get; }
        public int DataHeight { get; }
    }
}
