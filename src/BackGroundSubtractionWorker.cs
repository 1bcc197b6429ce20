/*
 * Subtracts a background reference file from every frame and region of incoming work items, acting
 * as one data worker. Setting ReferenceFullPath recomputes the frame flow and output format from
 * the reference. OnPrepareWorkSpace then loads the reference item and converts it to the output
 * pixel format, OnProcess subtracts it region by region, and OnTearDownWorkspace disposes it. The
 * reference must therefore be prepared before processing and torn down afterwards.
 */
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;

namespace TorleTo.DataProcessing
{
    internal class BackGroundSubtractionWorker : DataWorker
    {
        // Variables
        private string fileName_ = string.Empty;
        private DataWorkItem referenceItem_;
        private DataWorkerReferenceFile dataWorkerReferenceFile_;

        // Constructor
        public BackGroundSubtractionWorker()
            : base("Background Correction")
        { }

        public string ReferenceFullPath
        {
            get { return fileName_; }
            set
            {
                // A path that PathsMatch treats as the current one changes nothing, so frame flow
                // and output format are rebuilt only on a real change.
                if (PathValidator.PathsMatch(fileName_, value))
                {
                    return;
                }

                fileName_ = value;
                UpdateFrameFlow();
                UpdateOutputFormat();
            }
        }

        internal override void OnTearDownWorkspace()
        {
            referenceItem_.Dispose();
            referenceItem_ = null;
        }
        
        internal override void OnPrepareWorkSpace()
        {
            dataWorkerReferenceFile_ = new DataWorkerReferenceFile(ReferenceFullPath);
            // The reference and each incoming item are both converted to OutputFormat's pixel
            // format, so SubEx works on images of one pixel type.
            referenceItem_ = dataWorkerReferenceFile_.GetDataWorkItemReference(1, 0);
            referenceItem_.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            return Subtraction(workItem);
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = BackgroundCorrectionDataProcess.GetFrameFlow(ReferenceFullPath);
        }

        /// <summary>
        /// The output frame and sensor formats are derived from the reference file together with
        /// the incoming formats. They are then merged into a copy of the input format through With.
        /// </summary>
        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            FrameDataFormat outputFrameDataFormat = BackgroundCorrectionDataProcess.GetOutputFrameFormat(ReferenceFullPath, format.FrameFormat);
            SensorDataFormat outputSensorFormat = BackgroundCorrectionDataProcess.GetOutputSensorFormat(ReferenceFullPath, format.SensorFormat);
            RouteDataFormat outputFormat = 
                format.With(outputSensorFormat, 
                            frameFormat: outputFrameDataFormat);

            return outputFormat;
        }

        internal DataWorkItem Subtraction(DataWorkItem item)
        {
            item.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
            int frameCount = item.Frames;

            // Each region image is pointed at the current frame through ActiveFrameRange before
            // SubEx, so 3 frames with 2 regions run SubEx 6 times. The reference needs at least as
            // many region images as the item, and the item is changed in place and returned.
            for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
            {
                int regionCount = item.RouteFormat.FrameFormat.RegionFormats.Count;

                for (int regionIndex = 0; regionIndex < regionCount; regionIndex++)
                {
                    item.Images[regionIndex].ActiveFrameRange = frameIndex;
                    mcOperations_.SubEx(referenceItem_.Images[regionIndex],
                              null,
                              MediaCy.IQL.Operations.mcConversionMode.mcConversionMode_WRAP_LO_HI,
                              item.Images[regionIndex]);
                }
            }

            return item;
        }
    }
}
