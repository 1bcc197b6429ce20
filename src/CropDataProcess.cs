using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Cuts one area, given in data pixels, out of each region. A single area is cut out of every
    /// region; otherwise area i belongs to region i.
    /// </summary>
    public sealed class CropDataProcess : DataProcess
    {
        public CropDataProcess(IEnumerable<CroppingArea> areas, DataProcessSource source)
            : base("Crop Process", source, GetFrameFlow(areas))
        {
            Areas = new ReadOnlyCollection<CroppingArea>(areas.ToList());
        }

        public ReadOnlyCollection<CroppingArea> Areas { get; private set; }

        public static FrameFlow GetFrameFlow(IEnumerable<CroppingArea> areas)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// One region of the area's size per area; no areas (not yet set) leave the input as it is.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(IEnumerable<CroppingArea> areas, FrameDataFormat input)
        {
            if (areas == null)
            {
                return input;
            }
            var perRegion = PerRegion(areas, input.RegionFormats.Count);
            return Reshape(input, input.PixelFormat, perRegion.Select(a => DataRegion(a.Width, a.Height)));
        }

        /// <summary>
        /// Each sensor region shrinks to its area, moved and scaled by the region's binning.
        /// </summary>
        public static SensorDataFormat GetOutputSensorFormat(IEnumerable<CroppingArea> areas, SensorDataFormat input)
        {
            if (areas == null || input == null)
            {
                return input;
            }
            var perRegion = PerRegion(areas, input.Regions.Count);
            return Rerender(input, perRegion.Select((a, i) =>
            {
                var r = input.Regions[i];
                return new RegionOfInterest(r.X + a.X * r.XBinning, a.Width * r.XBinning, r.XBinning,
                                            r.Y + a.Y * r.YBinning, a.Height * r.YBinning, r.YBinning);
            }));
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Areas, inputFrameFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(Areas, inputSensorFormat);
        }

        /// <summary>
        /// The areas as applied to the regions: one area is repeated for every region.
        /// </summary>
        internal static IList<CroppingArea> PerRegion(IEnumerable<CroppingArea> areas, int regionCount)
        {
            var list = areas.ToList();
            return list.Count == 1 ? Enumerable.Repeat(list[0], regionCount).ToList() : list;
        }
    }
}
