namespace TorleTo.DataProcessing
{
    /// <summary>
    /// How intensity calibration treats the calibrated frame. The worker knows ProcessedFrames
    /// (calibrate only), ReferenceAdjust (each region scaled to unity) and
    /// VariancesReferenceAdjust (one factor, the maximum over the regions); the calibration
    /// control and the settings use their own names for the same three. PhotonFlux is asked
    /// for by the settings' validation only.
    /// </summary>
    public enum IntensityCalibrationNormalization
    {
        ProcessedFrames = 0,
        Off = ProcessedFrames,
        ReferenceAdjust = 1,
        ScaleToUnity = ReferenceAdjust,
        NormalizeWithExposureTime = ReferenceAdjust,
        VariancesReferenceAdjust = 2,
        ScaleToMaximum = VariancesReferenceAdjust,
        NormalizeWithGain = VariancesReferenceAdjust,
        PhotonFlux = 3,
    }
}
