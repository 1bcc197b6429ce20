using System.Linq;
using TorleTo.SensingDevices;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    internal class RouteFormatUpdater
    {
        private readonly DataProcessingSettingManager settingManager_;


        internal RouteFormatUpdater(DataProcessingSettingManager settingManager)
        {
            this.settingManager_ = settingManager;
        }

        /// <summary>
        /// Returns false and leaves the route input format untouched when any readout region lies
        /// outside the sensor or the frame would not fit the buffer stride.
        /// </summary>
        public bool TryUpdate()
        {
            //********************************************************************************
            // ROI Check
            //********************************************************************************
            int sensorActiveAreaWidth = settingManager_.GetSetting<Setting<int>>("Camera.Sensor.Layout.ActiveArea.Width").Value;
            int sensorActiveAreaHeight = settingManager_.GetSetting<Setting<int>>("Camera.Sensor.Layout.ActiveArea.Height").Value;
        
            RegionOfInterestCollection rois = settingManager_.GetSetting<Setting<RegionOfInterestCollection>>("Camera.ReadoutControl.RegionsOfInterest.Result").Value;
            ImageOrientation acquisitionOrientation = settingManager_.GetSetting<Setting<ImageOrientation>>("Acquisition.DataProcessing.OnlineCorrection.InputOrientation").Value;

            // This routine does not check whether ROIs are on the boundary of image or not.
            int boundingWidth = (acquisitionOrientation & ImageOrientation.TransposeFlag) != 0 ?
                                 sensorActiveAreaHeight : sensorActiveAreaWidth;
            // With the transpose flag set, width and height swap. Example: a 2048x512 active area
            // is checked as 512 wide by 2048 high.
            int boundingHeight = (acquisitionOrientation & ImageOrientation.TransposeFlag) != 0 ?
                                 sensorActiveAreaWidth : sensorActiveAreaHeight;

            if (rois.Any(r => r.IsInBounds(boundingWidth, boundingHeight) == false))
            {
                return false;
            }


            //********************************************************************************
            // Output buffer size check
            //********************************************************************************

            //*******************************************************************************
            // As for the rest of settings, it is a part of Multi-Segment setting.
            // If the setting related with Multi-Segment has been changed, the Process will
            // be generated again, and it will use this process update the route.
            // The thing here I need to do is to check if the size is fit with buffer size.
            // If it is smaller, of course it is okay. But if bigger, producing is aborted and
            // the original formula should be restored.
            //*******************************************************************************
            PixelDataFormat inputDataFormat = settingManager_.PixelDataFormat;
            int frameStride = settingManager_.FrameStride;
            MetadataBlockFormat metadataBlockFormat = settingManager_.MetadataBlockFormat;
            // Required size is the sum of every region's data size plus one metadata block.
            // Example: two regions of 4000 bytes and a 512-byte block need 8512, which fails a
            // stride of 8192.
            int requiredBufferSize = rois.Sum(r => new RegionDataFormat(inputDataFormat, r).Size) + metadataBlockFormat.Size;
            
            if (requiredBufferSize > frameStride)
            {
                return false;
            }

            //*****************************************************************************
            // Okay, passes all tests above and it can be updated!!!!!
            // Here is the thing we need to do. 
            // Get current SensorDataFormat in the Route InputFormat
            // and change referring current rois and acquisition orientation.
            // Then change input format properly on the route.
            // No need to check input format with buffer size because
            // all of other settings maintain the same value.
            //*****************************************************************************
            RouteDataFormat currentInputFormat = settingManager_.Router.Route.InputFormat;
            // The route may have no input format yet, so the sensor format starts as null and is
            // built fresh below.
            SensorDataFormat currentSensorDataFormat = currentInputFormat != null ?
                currentInputFormat.SensorFormat : null;

            // If it is not assigned yet, this process dominates the ROI related with orientation
            // unless upstream source is defined and it has already SensorDataFormat. 
            currentSensorDataFormat = currentSensorDataFormat != null ?
                   currentSensorDataFormat.With(sensorActiveAreaWidth,
                                                sensorActiveAreaHeight,
                                                acquisitionOrientation,
                                                rois) :
                   new SensorDataFormat(sensorActiveAreaWidth,
                                                  sensorActiveAreaHeight,
                                                  acquisitionOrientation,
                                                  rois); ;

            // An existing format keeps its other fields through With; a new one starts with normal
            // frame flow.
            currentInputFormat = currentInputFormat != null ?
                currentInputFormat.With(currentSensorDataFormat,
                                        inputDataFormat,
                                        frameStride,
                                        metadataBlockFormat) :
                new RouteDataFormat(inputDataFormat,
                                        currentSensorDataFormat,
                                        frameStride,
                                        metadataBlockFormat,
                                        FrameFlow.Normal);

            // Written only after both checks pass, so a failed check never leaves a half-updated
            // format on the route.
            settingManager_.Router.Route.InputFormat = currentInputFormat;
            return true;
        }
    }
}
