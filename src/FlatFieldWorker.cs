/*
 * Applies flat-field correction to work items by running each region of each frame through a
 * saturating DivEx against a reference item loaded from the file at ReferenceFullPath. Setting the
 * path recomputes the frame flow and output format. OnPrepareWorkSpace loads the reference and
 * converts it to the output pixel format, and OnProcess hands each item to Divide.
 * OnTearDownWorkspace disposes the reference, so a workspace must be prepared before processing or
 * tear-down.
 */
using MediaCy.IQL.Engine;
using MediaCy.IQL.Operations;
using TorleTo.DataStorage;
using TorleTo.SupportServices.Validation;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Для процессинга камер, работы с матрицами с матрицами и тд.
    /// </summary>
    internal class FlatFieldWorker : DataWorker
    {
        #region Reference File Stuff

        private string fileName_ = string.Empty;

        /// <summary>
        /// Working path and filename for data processing.
        /// </summary>
        public string ReferenceFullPath
        {
            get { return fileName_; }
            set
            {
                // An equivalent path is ignored, so the frame flow and output format are not
                // recomputed needlessly.
                if (PathValidator.PathsMatch(fileName_, value))
                {
                    return;
                }

                fileName_ = value;
                UpdateFrameFlow();
                UpdateOutputFormat();
            }
        }
        /// <summary>
        /// Reference frame, held for the lifetime of a prepared workspace and used by Divide for
        /// every processed item.
        /// </summary>
        private DataWorkItem referenceItem_;
        private DataWorkerReferenceFile dataWorkerReferenceFile_;

        #endregion

        public FlatFieldWorker()
            : base("Flatfield Correction")
        {
        }

        internal override void OnTearDownWorkspace()
        {
            referenceItem_.Dispose();
            referenceItem_ = null;
        }

        internal override void OnPrepareWorkSpace()
        {
            dataWorkerReferenceFile_ = new DataWorkerReferenceFile(ReferenceFullPath);
            // The reference is converted to the same pixel format that Divide gives each item, so
            // DivEx works on matching formats.
            referenceItem_ = dataWorkerReferenceFile_.GetDataWorkItemReference(1, 0);
            referenceItem_.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            return Divide(workItem);
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = FlatfieldCorrectionDataProcess.GetFrameFlow(ReferenceFullPath);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            return format
                .With(FlatfieldCorrectionDataProcess.GetOutputSensorFormat(ReferenceFullPath, format.SensorFormat),
                   frameFormat: FlatfieldCorrectionDataProcess.GetOutputFrameFormat(ReferenceFullPath, format.FrameFormat));
        }

        /// <summary>
        /// v1.3.0.x accurate & full FPA processing function
        /// </summary>
        /// <param name="item"></param>
        internal DataWorkItem Divide(DataWorkItem item)
        {
            object constant = null;

            const mcConversionMode mode = mcConversionMode.mcConversionSaturate;

            // Converting first puts the item in the output pixel format, matching the reference.
            item.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

            for (int frameIndex = 0; frameIndex < item.Frames; frameIndex++)
            {
                for (int region = 0, regionFormatsCount = item.RouteFormat.FrameFormat.RegionFormats.Count; region < regionFormatsCount; region++)
                {
                    // Selecting the frame makes DivEx act on this frame of a multi-frame image
                    // only; the reference images are indexed with the same region number.
                    item.Images[region].ActiveFrameRange = frameIndex;
                    mcOperations_.DivEx(referenceItem_.Images[region], constant, mode, item.Images[region]);
                }
            }

            return item;
        }
    }
}
