using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Subtracts the first frame of a reference data file from every frame.
    /// </summary>
    public sealed class BackgroundCorrectionDataProcess : DataProcess
    {
        public BackgroundCorrectionDataProcess(string referenceFullPath, DataProcessSource source)
            : base("Background Correction", source, GetFrameFlow(referenceFullPath))
        {
            ReferenceFullPath = referenceFullPath;
        }

        public string ReferenceFullPath { get; private set; }

        public static FrameFlow GetFrameFlow(string referenceFullPath)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// The reference is subtracted in the input's pixel format (a difference below zero wraps).
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(string referenceFullPath, FrameDataFormat input)
        {
            return input;
        }

        public static SensorDataFormat GetOutputSensorFormat(string referenceFullPath, SensorDataFormat input)
        {
            return input;
        }
    }
}
