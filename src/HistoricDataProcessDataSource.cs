namespace TorleTo.DataProcessing
{
    /// <summary>
    /// The result of an earlier step, counted back from the step that reads it: -1 is the step
    /// just before. An offset reaching before the first step means the formula's input.
    /// </summary>
    public sealed class HistoricDataProcessDataSource : DataProcessSource
    {
        public HistoricDataProcessDataSource(int historicProcessOffset)
        {
            HistoricProcessOffset = historicProcessOffset;
        }

        public int HistoricProcessOffset { get; private set; }
    }
}
