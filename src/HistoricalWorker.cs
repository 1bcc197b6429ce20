/*
 * Pipeline worker that runs frame history processing through a FrameHistoryDataProcess, takes its
 * frame flow from that process and passes the output format on unchanged. OnPrepareWorkSpace
 * creates the history items and OnTearDownWorkspace clears them. OnProcess therefore needs the
 * workspace to be prepared first.
 */
namespace TorleTo.DataProcessing
{
    internal class HistoricalWorker
        : DataWorker
    {
        HistoricalProcessItems historicalInputItems_;
        FrameHistoryDataProcess frameHistoryProcess_;

        public HistoricalWorker(FrameHistoryDataProcess frameHistoryProcess)
            : base("HistoryWorker")
        {
            frameHistoryProcess_ = frameHistoryProcess;
            FrameFlow = frameHistoryProcess_.FrameFlow;
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            return format;
        }

        internal override void OnPrepareWorkSpace()
        {
            this.historicalInputItems_ = new HistoricalProcessItems(this.frameHistoryProcess_);
        }

        internal override void OnTearDownWorkspace()
        {
            if (this.historicalInputItems_ != null)
            {
                this.historicalInputItems_.ClearAll();
            }
        }


        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // When the primary input is a data file and a frame number is set, the item is
            // returned unchanged and no history is applied.
            if ((this.frameHistoryProcess_.PrimaryInputSource as DataFileDataSource) != null)
            {
                if (this.frameHistoryProcess_.FrameNumber.HasValue == true)
                {
                    return workItem;
                }
            }
            return this.historicalInputItems_.ProcessHistory(workItem);
        }
    }
}
