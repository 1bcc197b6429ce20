using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Sets the pixels below a level to zero; the level is a constant or the value of a reduced
    /// (1 x 1) operand.
    /// </summary>
    public sealed class ThresholdDataProcess : BinaryDataProcess
    {
        public ThresholdDataProcess(DataProcessSource primaryInputSource, DataProcessSource secondaryInputSource)
            : base("Threshold", primaryInputSource, secondaryInputSource, GetFrameFlow(secondaryInputSource))
        {
        }

        public static FrameFlow GetFrameFlow(DataProcessSource secondaryInputSource)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// Thresholding works in place, so the format is the data's.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(DataProcessSource secondaryInputSource, FrameDataFormat input, FrameDataFormat secondaryInput)
        {
            return input;
        }

        public static SensorDataFormat GetOutputSensorFormat(DataProcessSource secondaryInputSource, SensorDataFormat input)
        {
            return input;
        }

        internal override StepResult GetOutputFormats(StepResult primary, StepResult secondary)
        {
            return primary;
        }
    }
}
