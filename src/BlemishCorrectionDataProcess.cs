using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Replaces the defective pixels, rows, columns and clusters listed in a defect map from their good neighbours.
    /// </summary>
    public sealed class BlemishCorrectionDataProcess : DataProcess
    {
        public BlemishCorrectionDataProcess(string defectMapFullPath, DataProcessSource source)
            : base("Blemish Correction", source, GetFrameFlow(defectMapFullPath))
        {
            DefectMapFullPath = defectMapFullPath;
        }

        public string DefectMapFullPath { get; private set; }

        public static FrameFlow GetFrameFlow(string defectMapFullPath)
        {
            return FrameFlow.Normal;
        }

        /// <summary>
        /// Corrected pixels are stored in the input's pixel format.
        /// </summary>
        public static FrameDataFormat GetOutputFrameFormat(string defectMapFullPath, FrameDataFormat input)
        {
            return input;
        }

        public static SensorDataFormat GetOutputSensorFormat(string defectMapFullPath, SensorDataFormat input)
        {
            return input;
        }
    }
}
