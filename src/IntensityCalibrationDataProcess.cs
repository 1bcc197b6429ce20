using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// The frame flow and formats of intensity calibration, which multiplies every frame by the
    /// first frame of a calibration reference file and, unless the normalization is
    /// ProcessedFrames, rescales the result.
    /// </summary>
    public static class IntensityCalibrationDataProcess
    {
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
            return DataProcess.Repixel(input, PixelDataFormat.Float32);
        }

        public static SensorDataFormat GetOutputSensorFormat(string referenceFullPath, IntensityCalibrationNormalization normalization, SensorDataFormat input)
        {
            return input;
        }
    }
}
