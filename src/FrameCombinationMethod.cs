namespace TorleTo.DataProcessing
{
    /// <summary>
    /// How frame combination joins every N frames: averaged, or summed (the worker's
    /// CombineFrames, the settings' Accumulate).
    /// </summary>
    public enum FrameCombinationMethod
    {
        Average = 0,
        AverageFrames = Average,
        Sum = 1,
        CombineFrames = Sum,
        SumCombination = Sum,
        Accumulate = Sum,
    }
}
