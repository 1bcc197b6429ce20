using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Software binning factors of one region: how many data columns (X) and rows (Y) are
    /// summed into one.
    /// </summary>
    public sealed class SoftwareBinning
    {
        public SoftwareBinning(int xBinning, int yBinning)
        {
            XBinning = xBinning;
            YBinning = yBinning;
        }

        /// <summary>
        /// Takes the binning of a region of interest.
        /// </summary>
        public SoftwareBinning(RegionOfInterest region)
            : this(region.XBinning, region.YBinning)
        {
        }

        public int XBinning { get; private set; }

        public int YBinning { get; private set; }
    }
}
