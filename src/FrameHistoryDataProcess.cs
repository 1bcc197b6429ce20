namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Hands on an earlier frame instead of the current one: frame FrameNumber (1-based), the
    /// frame HistoricFrameOffset (0 or less) frames back, or, not windowed, one frame in every
    /// 1 - HistoricFrameOffset. The format is the input's.
    /// </summary>
    public sealed class FrameHistoryDataProcess : DataProcess
    {
        public FrameHistoryDataProcess(int? frameNumber, int? historicFrameOffset, bool? isHistoryWindowed, DataProcessSource source)
            : base("Frame History", source, GetFrameFlow(frameNumber, historicFrameOffset, isHistoryWindowed, source))
        {
            FrameNumber = frameNumber;
            HistoricFrameOffset = historicFrameOffset;
            IsHistoryWindowed = isHistoryWindowed;
        }

        public int? FrameNumber { get; private set; }

        public int? HistoricFrameOffset { get; private set; }

        public bool? IsHistoryWindowed { get; private set; }

        /// <summary>
        /// Mirrors HistoricalProcessItems: until the history holds the frame asked for, the
        /// frames out are intermediate placeholders (FrameNumber - 1 of them, or -offset for a
        /// window); not windowed, each cycle of 1 - offset frames gives one normal frame. A fixed
        /// frame read from a data file passes straight through.
        /// </summary>
        private static FrameFlow GetFrameFlow(int? frameNumber, int? offset, bool? windowed, DataProcessSource source)
        {
            long depth;
            if (frameNumber.HasValue)
            {
                if (source is DataFileDataSource)
                {
                    return FrameFlow.Normal;
                }
                depth = frameNumber.Value - 1;
            }
            else
            {
                depth = -offset.GetValueOrDefault();
                if (depth > 0 && windowed == false)
                {
                    return new FrameFlow(depth + 1, 0, 0);
                }
            }
            return depth > 0 ? new FrameFlow(1, depth, depth) : FrameFlow.Normal;
        }
    }
}
