namespace TorleTo.DataProcessing
{
    /// <summary>
    /// The channel of a polar transform sent on: the magnitude (InPhase, channel 0) or the phase
    /// (Outofphase, channel 1); the other channel travels in a supplement tagged with its own
    /// value. Inverse transforms back using that supplement.
    /// </summary>
    public enum FastFourierTransformOutput
    {
        Magnitude = 0,
        InPhase = Magnitude,
        Amplitude = Magnitude,
        Phase = 1,
        Outofphase = Phase,
        Intensity = Phase,
        Inverse = 2,
        InverseOnly = Inverse,
    }
}
