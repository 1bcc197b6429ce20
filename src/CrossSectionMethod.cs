namespace TorleTo.DataProcessing
{
    /// <summary>
    /// How a cross section combines the collapsed pixels; the settings call the two methods
    /// Mean and Total.
    /// </summary>
    public enum CrossSectionMethod
    {
        Average = 0,
        Mean = Average,
        Sum = 1,
        Total = Sum,
    }
}
