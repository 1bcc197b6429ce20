using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Collapses the columns or the rows of each region, or each whole frame into one value laid
    /// out over a rolling window of frames, by sum or average.
    /// </summary>
    public sealed class CrossSectionDataProcess : DataProcess
    {
        public CrossSectionDataProcess(CrossSectionDirection direction, CrossSectionMethod method, int? frameCrossSectionSize, DataProcessSource source)
            : base("Cross Section", source, GetFrameFlow(direction, method, frameCrossSectionSize))
        {
            Direction = direction;
            Method = method;
            FrameCrossSectionSize = frameCrossSectionSize;
        }

        public CrossSectionDirection Direction { get; private set; }

        public CrossSectionMethod Method { get; private set; }

        public int? FrameCrossSectionSize { get; private set; }

        /// <summary>
        /// Over frames, every input frame gives an output frame, but the first size - 1 are
        /// intermediate until the window has filled.
        /// </summary>
        public static FrameFlow GetFrameFlow(CrossSectionDirection direction, CrossSectionMethod method, int? frameCrossSectionSize)
        {
            if (direction != CrossSectionDirection.OverFrames || frameCrossSectionSize.GetValueOrDefault() <= 1)
            {
                return FrameFlow.Normal;
            }
            long filling = frameCrossSectionSize.Value - 1;
            return new FrameFlow(1, filling, filling);
        }

        /// <summary>
        /// Over columns a region becomes one column, over rows one row, over frames one row of
        /// frame-size values. Sums and averages keep the input's pixel format (the worker casts
        /// to it).
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(CrossSectionDirection direction, CrossSectionMethod method, int? frameCrossSectionSize, FrameDataFormat input)
        {
            return Reshape(input, input.PixelFormat, input.RegionFormats.Select(r =>
            {
                switch (direction)
                {
                    case CrossSectionDirection.OverRows:
                        return DataRegion(r.Width, 1);
                    case CrossSectionDirection.OverFrames:
                        return DataRegion(frameCrossSectionSize.GetValueOrDefault(1), 1);
                    default:
                        return DataRegion(1, r.Height);
                }
            }));
        }

        /// <summary>
        /// A collapsed axis is binned over the whole region. Over frames the output no longer
        /// maps onto the sensor, so there is no sensor format.
        /// </summary>
        public static SensorDataFormat GetOutputSensorFormat(CrossSectionDirection direction, CrossSectionMethod method, int? frameCrossSectionSize, SensorDataFormat input)
        {
            if (input == null || direction == CrossSectionDirection.OverFrames)
            {
                return null;
            }
            bool overRows = direction == CrossSectionDirection.OverRows;
            return Rerender(input, input.Regions.Select(r => new RegionOfInterest(
                r.X, r.Width, overRows ? r.XBinning : r.Width,
                r.Y, r.Height, overRows ? r.Height : r.YBinning)));
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Direction, Method, FrameCrossSectionSize, inputFrameFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(Direction, Method, FrameCrossSectionSize, inputSensorFormat);
        }
    }
}
