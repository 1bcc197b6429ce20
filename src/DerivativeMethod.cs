namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Difference taken along each row: Forward (the engine's one-word-fast mode), Reverse (the
    /// on-the-fly mode) or Average (the centred Savitzky-Golay mode).
    /// </summary>
    public enum DerivativeMethod
    {
        Forward = 0,
        OWF = Forward,
        Reverse = 1,
        OnFly = Reverse,
        Average = 2,
        SG5 = Average,
    }
}
