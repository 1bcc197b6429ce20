/*
 * Describes a differentiation step. Each input frame gives one output frame, and the sensor format
 * passes through unchanged. The frame format keeps the input's regions but switches the pixels to
 * 32-bit float, whichever method is chosen.
 */
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Differentiates every row of each region.
    /// </summary>
    public sealed class DerivativeDataProcess : DataProcess
    {
        /// <summary>
        /// Method is assigned only after the base constructor has run, so the flow comes from the
        /// static overload given the argument.
        /// </summary>
        public DerivativeDataProcess(DerivativeMethod method, DataProcessSource source)
            : base("Derivative", source, GetFrameFlow(method))
        {
            Method = method;
        }

        public DerivativeMethod Method { get; private set; }

        public static FrameFlow GetFrameFlow(DerivativeMethod method)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// Differences can be negative or fractional, so they are kept as 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(DerivativeMethod method, FrameDataFormat input)
        {
            return Repixel(input, PixelDataFormat.Float32);
        }

        public static SensorDataFormat GetOutputSensorFormat(DerivativeMethod method, SensorDataFormat input)
        {
            return input;
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            // Forwards the stored Method; the formula's input formats are ignored.
            return GetOutputFrameFormat(Method, inputFrameFormat);
        }
    }
}
