using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Applies a function to every pixel: logarithm to the base Constant, square root, power
    /// Constant, exponential or inverse.
    /// </summary>
    public sealed class PointwiseUnaryDataProcess : DataProcess
    {
        public PointwiseUnaryDataProcess(PointwiseUnaryOperation operation, float? constant, DataProcessSource source)
            : base("Point-wise Unary Process", source, GetFrameFlow(operation, constant))
        {
            Operation = operation;
            Constant = constant;
        }

        public PointwiseUnaryOperation Operation { get; private set; }

        public float? Constant { get; private set; }

        public static FrameFlow GetFrameFlow(PointwiseUnaryOperation operation, float? constant)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The results are fractional, so they are kept as 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(PointwiseUnaryOperation operation, float? constant, FrameDataFormat input)
        {
            return Repixel(input, PixelDataFormat.Float32);
        }

        public static SensorDataFormat GetOutputSensorFormat(PointwiseUnaryOperation operation, float? constant, SensorDataFormat input)
        {
            return input;
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(Operation, Constant, inputFrameFormat);
        }
    }
}
