/*
 * Holds string keys that name acquisition settings; most are dotted paths grouped under a common
 * prefix.
 */
namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// As const fields these strings are compiled into each calling assembly, so changing a value
    /// means rebuilding those callers.
    /// </summary>
    public static class AcquisitionSettingNames
    {
        public const string ManualOrientation = "Experiment.Acquisition.OnlineCorrection.ManualOrientation";
        public const string DataProcessingInputOrientation = "Acquisition.DataProcessing.OnlineCorrection.InputOrientation";
        public const string ReadoutControlRegionsOfInterestExperimentResult = "Camera.Acquisition.ResultantRegionsOfInterestFromExperiment";
        public const string ResultantSpeFileEnable = "Camera.Acquisition.Enable";
        public const string AcquisitionOutputFile = "Camera.Acquisition.AcquisitionOutputFile";
        public const string AcquisitionDisplayEnabled = "Camera.Acquisition.Display.Enabled";
        public const string ModifyLiveDataEnable = "ExperimentAcquisitionLiveDataEnable";
    }
}
