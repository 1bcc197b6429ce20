/*
 * Calibrates the intensity of each frame of a work item against a reference image loaded from a
 * file, in one of three modes chosen by Normalization. Setting the reference path recomputes the
 * frame flow and output format. OnPrepareWorkSpace then loads the reference item and converts it
 * to the output pixel format, and OnTearDownWorkspace releases it, so OnProcess relies on that
 * preparation having run. OnProcess converts each incoming item to the same pixel format and
 * either multiplies it by the reference or passes it to ScalingProcess. ScalingProcess derives
 * per-region scaling factors, rescales the data in place and reports the computed controls to an
 * optional control supplement.
 */
using System;
using System.Collections.Generic;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;
using MediaCy.IQL.Operations;
using MediaCy.IQL.Engine;

namespace TorleTo.DataProcessing
{
    internal partial class IntensityCalibrationProcess : DataWorker
    {
        public string ReferenceFullPath
        {
            get
            {
                return fileName_;
            }
            set
            {
                // An equivalent path is ignored, so the frame flow and output format are
                // recomputed only when the reference path actually changes.
                if (PathValidator.PathsMatch(fileName_, value))
                {
                    return;
                }

                // The field is stored before the updates because both of them read
                // ReferenceFullPath, together with whatever Normalization value is current at that
                // moment.
                fileName_ = value;

                UpdateFrameFlow();
                UpdateOutputFormat();
            }
        }
        
        public IntensityCalibrationNormalization Normalization
        {
            get;
            set;
        }

        private DataWorkItem referenceItem_;
        private DataWorkerReferenceFile dataWorkerReferenceFile_;
        private string fileName_ = string.Empty;

        public IntensityCalibrationProcess()
            : base("Intensity Calibration")
        {
        }

        /// <summary>
        /// Assumes OnPrepareWorkSpace has run; otherwise referenceItem_ is null and the Dispose
        /// call throws.
        /// </summary>
        internal override void OnTearDownWorkspace()
        {
            referenceItem_.Dispose();
            referenceItem_ = null;
        }

        internal override void OnPrepareWorkSpace()
        {
            dataWorkerReferenceFile_ = new DataWorkerReferenceFile(ReferenceFullPath);
            referenceItem_ = dataWorkerReferenceFile_.GetDataWorkItemReference(1, 0);
            // Putting the reference into the output pixel format lets it be combined element by
            // element with work items, which OnProcess converts to the same format.
            referenceItem_.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // Converting first keeps work and reference data in the same pixel format before
            // either mode reads them.
            workItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

            // Multiply serves ProcessedFrames, both adjust modes share ScalingProcess, which
            // branches on Normalization internally, and any other value throws.
            switch (Normalization)
            {
                case IntensityCalibrationNormalization.ProcessedFrames:
                    workItem = Multiply(workItem);
                    break;

                case IntensityCalibrationNormalization.VariancesReferenceAdjust:
                case IntensityCalibrationNormalization.ReferenceAdjust:
                    workItem = ScalingProcess(workItem);
                    break;

                default:
                    throw new InvalidProgramException("Unsupported Mode for Intensity Calibration Processing!");
            }

            return workItem;
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = IntensityCalibrationDataProcess.GetFrameFlow(ReferenceFullPath, Normalization);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            // The frame and sensor formats both depend on the reference path and the mode, on top
            // of the incoming formats.
            FrameDataFormat frame = IntensityCalibrationDataProcess.GetOutputFrameFormat(ReferenceFullPath, Normalization, format.FrameFormat);
            
            SensorDataFormat sensor = IntensityCalibrationDataProcess.GetOutputSensorFormat(ReferenceFullPath, Normalization, format.SensorFormat);

            RouteDataFormat outputFormat = format.With(sensor, frameFormat: frame);

            return outputFormat;
        }

        /// <summary>
        /// Combines each region's image with the reference image at the same index through MultEx,
        /// passing the work item's image as the last argument and converting real results to
        /// integers; the same item is returned.
        /// </summary>
        internal DataWorkItem Multiply(DataWorkItem item)
        {
            //No control supplement requried - so pass null for calibration control.
            object calibration = null;

            //Ensure Integer type conversion!
            mcConversionMode conversion = mcConversionMode.mcReal_To_Int;
            
            // Only the work image's active frame changes per iteration; the reference image is
            // used unchanged for every frame.
            for (int frameIdx = 0; frameIdx < item.Frames; frameIdx++)
            {                
                // The region count comes from the work item's format, so the reference must
                // provide at least as many images.
                int n = item.RouteFormat.FrameFormat.RegionFormats.Count;

                for (int i = 0; i < n; i++)
                {   
                    ((IMcImage)item.Images[i]).ActiveFrameRange = frameIdx;

                    mcOperations_.MultEx(referenceItem_.Images[i], calibration, conversion, item.Images[i]);
                }
            }

            return item;
        }

        internal DataWorkItem ScalingProcess(DataWorkItem item)
        {
            // Check if Control Supplement is present, if so is we accumulate its data
            IntensityCalibrationControlSupplement controlSuplement = item.TryGetSupplement<IntensityCalibrationControlSupplement>();
            // Calculated controls are only collected when a control supplement is attached; with
            // none, controls stays null and nothing is recorded or reported.
            List<IntensityCalibrationControl> controls = null;
            if (controlSuplement != null)
            {
                controls = new List<IntensityCalibrationControl>();  
            }

            List<IntensityCalibrationControl> userDefinedNormalizeFactors = null;
            if (controlSuplement != null)
            {
                // Manual factors are indexed by frame below, so when present this list needs an
                // entry, possibly null, for each frame of the item.
                userDefinedNormalizeFactors = controlSuplement.GetManualControl(item);
            }
            
            for (int frameIdx = 0; frameIdx < item.Frames; frameIdx++)
            {                
                int targetOffset = 0, refOffset = 0;

                // Target offsets move by the output frame stride per frame, while the reference
                // always starts at zero, so every frame is compared with the reference's first
                // frame; with a stride of 1000, frame 2 starts at 2000 in the target and at 0 in
                // the reference.
                int frameStartTarget = OutputFormat.FrameFormat.Stride * frameIdx;
                int frameStartRef = 0;

                // Data for calculated control factors if we are in (Intensity) Scaling mode.
                List<float> calucatedControlTargetRatios = null;
                // Starting at float.MinValue lets the first region's values replace these maxima.
                float controlMaxTargetIntensity = float.MinValue;
                float controlMaxNormalizeFactor = float.MinValue;

                int n = item.RouteFormat.FrameFormat.RegionFormats.Count;
               
                for (int i = 0; i < n; i++)
                {
                    float targetIntensity = float.MinValue;
                    float normalizeFactor = float.MinValue;
                    
                    // Length counts pixels only, while offsets advance by region Stride, so any
                    // space between regions is skipped.
                    int length = item.RouteFormat.FrameFormat.RegionFormats[i].Height * item.RouteFormat.FrameFormat.RegionFormats[i].Width;

                    // Fills targetIntensity and normalizeFactor for this region from the target
                    // and reference spans of this length at the given offsets.
                    DetermineScalingFactors(item.Data, 
                                            (frameStartTarget + targetOffset),
                                            referenceItem_.Data,
                                            (frameStartRef + refOffset),
                                            length,
                                            out targetIntensity,
                                            out normalizeFactor);
                    
                    // Check if we only calculate (Intensity) Scaling rate (Normalize Frames) control!
                     if (Normalization == IntensityCalibrationNormalization.ReferenceAdjust)
                     {                         
                         //If yes, we stop here after a single calculation, but we still need to rescale, using the calculated rate.
                         if(calucatedControlTargetRatios == null)
                         {
                             calucatedControlTargetRatios = new List<float>();
                         }

                         // Which is basically just accumulating for the single product assumed here.
                         calucatedControlTargetRatios.Add(normalizeFactor);

                         // If control values are present, then use those to "rescale" our (Normalize Frames) product.
                         if (userDefinedNormalizeFactors != null && userDefinedNormalizeFactors[frameIdx] != null)
                         {
                             // In ReferenceAdjust each region is rescaled right away, using the
                             // manual target intensity and this region's manual factor when the
                             // frame has a manual control, and otherwise intensity 1 with the
                             // factor just calculated.
                             RescaleData(item.Data, 
                                         (targetOffset + frameStartTarget),
                                         referenceItem_.Data,
                                         (refOffset + frameStartRef),
                                         length,
                                         userDefinedNormalizeFactors[frameIdx].TargetIntensity,
                                         userDefinedNormalizeFactors[frameIdx].NormalizationFactors[i]);
                         }
                         else // Otherwise just re-scale 1, using normalizeFactor (Normalize Frames - Standard Use Case).
                         {
                             RescaleData(item.Data,
                                         (targetOffset + frameStartTarget),
                                         referenceItem_.Data,
                                         (refOffset + frameStartRef),
                                         length,
                                         1,
                                         normalizeFactor);
                         }
                     }
                    // If not (Normalize Frames) we must be calculating (User determined) variance control (Equalize Variances)!
                    else
                    {
                        // Here we accumulate the maximum Intensity, and target factors used, to establish
                        // we need these items to post to our control supplement.
                        if (targetIntensity > controlMaxTargetIntensity)
                        {
                            // In VariancesReferenceAdjust no data changes yet; the largest
                            // intensity and factor across all regions are kept for the second
                            // pass.
                            controlMaxTargetIntensity = targetIntensity;
                        }

                        if (normalizeFactor > controlMaxNormalizeFactor)
                        {
                            controlMaxNormalizeFactor = normalizeFactor;
                        }
                    }

                    // Target and reference offsets advance by their own formats' strides, since
                    // the two layouts can differ.
                    targetOffset += OutputFormat.FrameFormat.RegionFormats[i].Stride;
                    refOffset += referenceItem_.RouteFormat.FrameFormat.RegionFormats[i].Stride;
                }

                // See if we are recording manual or simulated (Normalize or Equalize) control and that we support manual 
                // control in these ways.
                if (controls != null )
                {
                    // We know this is a Normalize Frames control as we have already recorded it.
                    if (Normalization == IntensityCalibrationNormalization.ReferenceAdjust)
                    {
                        // One control is added per frame, recording the calculated factors even
                        // when manual factors were used for rescaling; ReferenceAdjust stores
                        // intensity 1.0 and one ratio per region.
                        controls.Add(new IntensityCalibrationControl(IntensityCalibrationNormalization.ReferenceAdjust, (float)1.0, calucatedControlTargetRatios));
                    }
                    else
                    {
                        // VariancesReferenceAdjust stores only the maxima, as a single intensity
                        // and a one-element factor list.
                        controls.Add(new IntensityCalibrationControl(IntensityCalibrationNormalization.VariancesReferenceAdjust, controlMaxTargetIntensity, new List<float>(){controlMaxNormalizeFactor}));
                    }
                }

                // Finally, see if we are processing an Equalize Variances product.
                if (Normalization == IntensityCalibrationNormalization.VariancesReferenceAdjust)
                {
                    // Now we have all data calculated max intensify and normalized factors, with recorded
                    // manual control or derived control, we re-scale our target image.
                    targetOffset = 0;
                    // Offsets are reset so the second pass walks the same regions from the start
                    // of the frame.
                    refOffset = 0;
                    for (int i = 0; i < item.RouteFormat.FrameFormat.RegionFormats.Count; i++)
                    {
                        int length = item.RouteFormat.FrameFormat.RegionFormats[i].Height * item.RouteFormat.FrameFormat.RegionFormats[i].Width;
                        
                        // Manual controls in this mode supply a single factor,
                        // NormalizationFactors[0], applied to every region; otherwise the region
                        // maxima apply to every region, so regions with factors 0.8 and 1.2 are
                        // both rescaled with 1.2.
                        if (userDefinedNormalizeFactors != null && userDefinedNormalizeFactors[frameIdx] != null)
                        {
                            RescaleData(item.Data,
                                        (targetOffset + frameStartTarget),
                                        referenceItem_.Data,
                                        (refOffset + frameStartRef),
                                        length,
                                        userDefinedNormalizeFactors[frameIdx].TargetIntensity,
                                        userDefinedNormalizeFactors[frameIdx].NormalizationFactors[0]);
                        }
                        else
                        {
                            RescaleData(item.Data,
                                        (targetOffset + frameStartTarget),
                                        referenceItem_.Data,
                                        (refOffset + frameStartRef),
                                        length,
                                        controlMaxTargetIntensity,
                                        controlMaxNormalizeFactor);
                        }

                        targetOffset += OutputFormat.FrameFormat.RegionFormats[i].Stride;
                        refOffset += referenceItem_.RouteFormat.FrameFormat.RegionFormats[i].Stride;
                    }
                }
            }

            // notify control supplement to consume calculated controls.
            if (controlSuplement != null)
            {
                // Called once after all frames, with one control per frame in frame order.
                controlSuplement.NotifyCalculculatedControl(item, controls);
            }

            return item;
        }
    }
}
