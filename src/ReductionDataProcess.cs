using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Reduces each region to one value: its maximum, minimum, average, sum or standard
    /// deviation. The frame's metadata is kept.
    /// </summary>
    public sealed class ReductionDataProcess : DataProcess
    {
        public ReductionDataProcess(ReductionOperation operation, DataProcessSource source)
            : base("Reduction", source, GetFrameFlow(operation))
        {
            Operation = operation;
        }

        public ReductionOperation Operation { get; private set; }

        public static FrameFlow GetFrameFlow(ReductionOperation operation)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// Every region becomes 1 x 1. The maximum and minimum are pixels of the input format;
        /// the other statistics are kept as 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(ReductionOperation operation, FrameDataFormat input)
        {
            var pixelFormat = operation == ReductionOperation.Maximum || operation == ReductionOperation.Minimum
                ? input.PixelFormat
                : PixelDataFormat.Float32;
            return Reshape(input, pixelFormat, input.RegionFormats.Select(r => DataRegion(1, 1)));
        }

        /// <summary>
        /// Each sensor region is binned over its whole extent.
        /// </summary>
        public static SensorDataFormat GetOutputSensorFormat(ReductionOperation operation, SensorDataFormat input)
        {
            return input == null ? null : Rerender(input, input.Regions.Select(r => new RegionOfInterest(r.X, r.Width, r.Width, r.Y, r.Height, r.Height)));
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Operation, inputFrameFormat);
        }

        public override SensorDataFormat GetOutputSensorFormat(SensorDataFormat inputSensorFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputSensorFormat(Operation, inputSensorFormat);
        }
    }
}
