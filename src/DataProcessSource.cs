namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Where a formula step takes an input from: a constant, a data file, or the result of an
    /// earlier step (or the formula's input).
    /// </summary>
    public abstract class DataProcessSource
    {
    }
}
