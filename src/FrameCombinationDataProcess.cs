using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Sums or averages every FramesCombined frames into one.
    /// </summary>
    public sealed class FrameCombinationDataProcess : DataProcess
    {
        public FrameCombinationDataProcess(FrameCombinationMethod method, long framesCombined, DataProcessSource source)
            : base("Frame Combination", source, GetFrameFlow(method, framesCombined))
        {
            Method = method;
            FramesCombined = framesCombined;
        }

        public FrameCombinationMethod Method { get; private set; }

        public long FramesCombined { get; private set; }

        /// <summary>
        /// Every framesCombined input frames give one normal frame; the partial results in between
        /// are intermediate. Combining one frame (or none yet set) is the normal flow.
        /// </summary>
        public static FrameFlow GetFrameFlow(FrameCombinationMethod method, long framesCombined)
        {
            return framesCombined > 1 ? new FrameFlow(framesCombined, 0, 0) : FrameFlow.Normal;
        }

        /// <summary>
        /// Sums are kept in a format that holds them (16-bit data sums in 32 bits); averages are
        /// divided in 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(FrameCombinationMethod method, long framesCombined, FrameDataFormat input)
        {
            var pixelFormat = method == FrameCombinationMethod.Average
                ? PixelDataFormat.Float32
                : Wider(input.PixelFormat, PixelDataFormat.UInt32);
            return Repixel(input, pixelFormat);
        }

        public static SensorDataFormat GetOutputSensorFormat(FrameCombinationMethod method, long framesCombined, SensorDataFormat input)
        {
            return input;
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Method, FramesCombined, inputFrameFormat);
        }
    }
}
