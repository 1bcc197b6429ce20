/*
 * Describes a Fourier transform step. Each input frame gives one output frame, and the sensor
 * format passes through unchanged. The frame format keeps the region layout with 32-bit float
 * pixels, so a Magnitude, Phase or Inverse step all report the same format.
 */
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Transforms each region to its magnitude or phase, or transforms back.
    /// </summary>
    public sealed class FastFourierTransformDataProcess : DataProcess
    {
        /// <summary>
        /// The flow is computed from the argument because Output is not yet set while the base
        /// constructor runs.
        /// </summary>
        public FastFourierTransformDataProcess(FastFourierTransformOutput output, DataProcessSource source)
            : base("Fast Fourier Transform", source, GetFrameFlow(output))
        {
            Output = output;
        }

        public FastFourierTransformOutput Output { get; private set; }

        public static FrameFlow GetFrameFlow(FastFourierTransformOutput output)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The transform keeps each region's size and is 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(FastFourierTransformOutput output, FrameDataFormat input)
        {
            return Repixel(input, PixelDataFormat.Float32);
        }

        public static SensorDataFormat GetOutputSensorFormat(FastFourierTransformOutput output, SensorDataFormat input)
        {
            return input;
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Output, inputFrameFormat);
        }
    }
}
