/*
 * Crops each frame of a work item to configured areas, either one area per region or a single area
 * shared by all regions. Setting Areas recomputes the frame flow and output format through
 * CropDataProcess. OnPrepareWorkSpace turns the areas into ValidCropAreas checked against the
 * input regions, and OnProcess uses those, so preparation has to run first.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MediaCy.IQL.ObjectManager;
using MediaCy.IQL.Operations;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    class CropWorker : DataWorker
    {
        public CropWorker()
            : base("Crop Process")
        {

        }

        internal override void OnTearDownWorkspace()
        {
            // there are no iql images to dispose
        }

        internal override void OnPrepareWorkSpace()
        {
            // A single area with several input regions is repeated once per region, so 3 regions
            // give a list holding the same area three times; any other count is passed on as
            // given.
            if (Areas.Count == 1 && InputFormat.FrameFormat.RegionFormats.Count > 1)
            {
                List<CroppingArea> creatingList = new List<CroppingArea>();
                for (int i = 0; i < InputFormat.FrameFormat.RegionFormats.Count; i++)
                {
                    creatingList.Add(Areas[0]);
                }
                ValidCropAreas = ValidCroppingArea.Create(InputFormat.FrameFormat.RegionFormats, creatingList);
            }
            else
            {
                ValidCropAreas = ValidCroppingArea.Create(InputFormat.FrameFormat.RegionFormats, Areas);
            }
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem)
        {
            workItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
            workItem.Crop(ValidCropAreas);
            return workItem;
        }

        private ReadOnlyCollection<CroppingArea> cropAreas_;

        public ReadOnlyCollection<CroppingArea> Areas
        {
            get
            {
                return cropAreas_;
            }
            set
            {
                // This compares references, so assigning a new collection with the same areas
                // still recomputes the formats.
                if (cropAreas_ != value)
                {
                    cropAreas_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        /// <summary>
        /// Filled only by OnPrepareWorkSpace and read by OnProcess.
        /// </summary>
        private ReadOnlyCollection<ValidCroppingArea> ValidCropAreas
        {
            get;
            set;
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = CropDataProcess.GetFrameFlow(Areas);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            var frameFormat = CropDataProcess.GetOutputFrameFormat(Areas, format.FrameFormat);
            var sensorFormat = CropDataProcess.GetOutputSensorFormat(Areas, format.SensorFormat);
            return format.With(frameFormat: frameFormat, sensorFormat: sensorFormat);
        }
    }
}
