namespace TorleTo.SupportServices.Validation
{
    /// <summary>
    /// A reason a data process may not give the expected result on its input.
    /// </summary>
    public enum DataProcessWarning
    {
        BlemishCorrectionInputFrameFormatActiveAreaDimensionsMismatch = 0,
        IntensityCalibrationInputCameraOrientationRequired = 1,
        BlemishCorrectionInputFrameFormatSingleRegion = 2,
        BlemishCorrectionInputFrameFormatFullSensorArea = 3,
    }
}
