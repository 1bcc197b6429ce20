using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Multiplies every frame by the first frame of a calibration reference file and, unless the
    /// normalization is ProcessedFrames, rescales the result.
    /// </summary>
    public sealed class IntensityCalibrationDataProcess : DataProcess
    {
        public IntensityCalibrationDataProcess(string referenceFullPath, IntensityCalibrationNormalization normalization, DataProcessSource source)
            : base("Intensity Calibration", source, GetFrameFlow(referenceFullPath, normalization))
        {
            ReferenceFullPath = referenceFullPath;
            Normalization = normalization;
        }

        public string ReferenceFullPath { get; private set; }

        public IntensityCalibrationNormalization Normalization { get; private set; }

        public static FrameFlow GetFrameFlow(string referenceFullPath, IntensityCalibrationNormalization normalization)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The reference is converted to the output format before it multiplies, and its factors
        /// are fractional, so the output is 32-bit float.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(string referenceFullPath, IntensityCalibrationNormalization normalization, FrameDataFormat input)
        {
            return Repixel(input, PixelDataFormat.Float32);
        }

        public static SensorDataFormat GetOutputSensorFormat(string referenceFullPath, IntensityCalibrationNormalization normalization, SensorDataFormat input)
        {
            return input;
        }

        public override FrameDataFormat GetOutputFrameFormat(FrameDataFormat inputFrameFormat, FrameDataFormat formulaInputFrameFormat, SensorDataFormat formulaInputSensorFormat)
        {
            return GetOutputFrameFormat(ReferenceFullPath, Normalization, inputFrameFormat);
        }
    }
}
