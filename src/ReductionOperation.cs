namespace TorleTo.DataProcessing
{
    /// <summary>
    /// The statistic a reduction takes over each region.
    /// </summary>
    public enum ReductionOperation
    {
        Maximum = 0,
        Minimum = 1,
        Average = 2,
        Sum = 3,
        StandardDeviation = 4,
    }
}
