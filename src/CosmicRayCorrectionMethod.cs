namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Filter that removes cosmic-ray spikes. The settings offer Median and Slider, the formula
    /// Median and Despeckle; the worker runs the median filter for Median and the despeckle
    /// filter otherwise, so Slider is the despeckle filter.
    /// </summary>
    public enum CosmicRayCorrectionMethod
    {
        None = 0,
        Median = 1,
        Despeckle = 2,
        Slider = Despeckle,
    }
}
