/*
 * Pipeline worker that trims each work item to the selected regions of interest. Changing
 * RegionsOfInterestSelected recomputes the frame flow and the output format through
 * RegionExtractionDataProcess, and assigning an unchanged value skips both.
 */
namespace TorleTo.DataProcessing
{
    internal class ExtractWorker : DataWorker
    {
        int regionsOfInterestSelected_;

        public int RegionsOfInterestSelected
        {
            get { return regionsOfInterestSelected_; }
            set
            {
                // Assigning the current value again recomputes nothing.
                if (regionsOfInterestSelected_ != value)
                {
                    regionsOfInterestSelected_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        public ExtractWorker() : base("RegionExtraction") { }

        internal override void OnTearDownWorkspace() { }

        internal override void OnPrepareWorkSpace() { }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // Works on the item in place and passes the same instance on; secondaryItem is not
            // read.
            workItem.Extract(RegionsOfInterestSelected);
            return workItem;
        }

        void UpdateFrameFlow()
        {
            FrameFlow = RegionExtractionDataProcess.GetFrameFlow(RegionsOfInterestSelected);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            var frameFormat = RegionExtractionDataProcess.GetOutputFrameFormat(RegionsOfInterestSelected, format.FrameFormat);
            var sensorFormat = RegionExtractionDataProcess.GetOutputSensorFormat(RegionsOfInterestSelected, format.SensorFormat);

            // Only the frame and sensor formats are replaced; With keeps the rest of the incoming
            // format.
            return format.With(frameFormat: frameFormat, sensorFormat: sensorFormat);
        }
    }
}
