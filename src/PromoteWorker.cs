/*
 * A route worker that converts each work item to the configured PixelFormat. Assigning a different
 * format recomputes the worker's frame flow and output format through DataPromotionDataProcess, so
 * the route sees the promoted frame and sensor formats. Assigning the current value again does
 * nothing.
 */
namespace TorleTo.DataProcessing
{
    using TorleTo.DataStorage;
    using TorleTo.SensingDevices;

    internal class PromoteWorker : DataWorker
    {
        PixelDataFormat format_;

        public PixelDataFormat PixelFormat
        {
            get
            {
                return format_;
            }
            set
            {
                // Reassigning the same format skips both updates, so the route is not notified
                // needlessly.
                if(format_ != value)
                {
                    format_ = value;
                    // Frame flow is updated before the output format, and both depend on the new
                    // format_ having already been stored.
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        public PromoteWorker() :
            base("Data Promotion")
        {
        }

        override internal void OnTearDownWorkspace()
        {
        }

        override internal void OnPrepareWorkSpace()
        {
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // The pixel format is changed on the incoming item itself, and that same item is
            // returned.
            workItem.ChangePixelFormat(this.PixelFormat);
            return workItem;
        }
        private void UpdateFrameFlow()
        {
            this.FrameFlow = DataPromotionDataProcess.GetFrameFlow(PixelFormat);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            // Both output formats are derived from the current PixelFormat together with the
            // incoming format, so the output tracks changes on either side.
            var outFrameFormat = DataPromotionDataProcess.GetOutputFrameFormat(PixelFormat, format.FrameFormat);
            var outSensorFormat = DataPromotionDataProcess.GetOutputSensorFormat(PixelFormat, format.SensorFormat);

            return format.With(frameFormat: outFrameFormat, sensorFormat: outSensorFormat);
        }
    }
}
