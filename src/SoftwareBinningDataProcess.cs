using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Sums blocks of XBinning x YBinning data pixels of each region into one. A single binning
    /// applies to every region; otherwise binning i belongs to region i.
    /// </summary>
    public sealed class SoftwareBinningDataProcess : DataProcess
    {
        public SoftwareBinningDataProcess(IEnumerable<SoftwareBinning> binning, DataProcessSource source)
            : base("Software Binning", source, GetFrameFlow(binning))
        {
            Binning = new ReadOnlyCollection<SoftwareBinning>(binning.ToList());
        }

        public ReadOnlyCollection<SoftwareBinning> Binning { get; private set; }

        public static FrameFlow GetFrameFlow(IEnumerable<SoftwareBinning> binning)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// Each region shrinks by its factors, dropping partial blocks; the sums keep the input's
        /// pixel format.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(IEnumerable<SoftwareBinning> binning, FrameDataFormat input)
        {
            var perRegion = PerRegion(binning, input.RegionFormats.Count);
            return Reshape(input, input.PixelFormat, input.RegionFormats.Select((r, i) =>
                DataRegion(r.Width / perRegion[i].XBinning, r.Height / perRegion[i].YBinning)));
        }

        /// <summary>
        /// Each sensor region keeps its place and takes its binning times the factors.
        /// </summary>
        public static SensorDataFormat GetOutputSensorFormat(IEnumerable<SoftwareBinning> binning, SensorDataFormat input)
        {
            if (input == null)
            {
                return null;
            }
            var perRegion = PerRegion(binning, input.Regions.Count);
            return Rerender(input, input.Regions.Select((r, i) => new RegionOfInterest(
                r.X, r.Width, r.XBinning * perRegion[i].XBinning, r.Y, r.Height, r.YBinning * perRegion[i].YBinning)));
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Binning, inputFrameFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(Binning, inputSensorFormat);
        }

        /// <summary>
        /// The binning of each region: a single binning for all, else by index, and 1 x 1 for a
        /// region without one.
        /// </summary>
        internal static IList<SoftwareBinning> PerRegion(IEnumerable<SoftwareBinning> binning, int regionCount)
        {
            var list = binning.ToList();
            return Enumerable.Range(0, regionCount)
                .Select(i => list.Count == 1 ? list[0] : i < list.Count ? list[i] : new SoftwareBinning(1, 1))
                .ToList();
        }
    }
}
