/*
 * Post-process step that reorients the image output. Setting Orientation pushes the value into the
 * worker, the base class's output orientation and the output file post-process. OnLoad then sets
 * the rotate flag from the RotatedClockwise bit, recomputes the regions of interest for the new
 * orientation, adds the worker to the engine's route and records the method in DataModified.
 * Orientation must therefore be set before OnLoad runs for the flag and the regions to reflect it.
 */
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Utilities;
using System.ComponentModel;

namespace TorleTo.DataProcessing
{
    public class OrientationPostProcess : PostProcessBase
    {
        private OrientationWorker orientationWorker_;
        private ValidationResults result = new ValidationResults(true, Errors.None, Warnings.None);

        public OrientationPostProcess()
            : base("OrientationCorrection")
        {
            Validator_ = new ProcessValidatorBase("Default");
            orientationWorker_ = new OrientationWorker();
        }
        public PostProcessOrientation Orientation
        {
            get { return (PostProcessOrientation)outputOrientation_; }
            // The same value is cast to ImageOrientation and written to three places, so that the
            // worker, the base class and the output file all agree.
            set
            {
                orientationWorker_.OrientationApplied = (ImageOrientation)value;
                outputOrientation_ = (ImageOrientation)value;
                base.outputFilePostProcess_.OrientationAppliedFromPostProcess = (ImageOrientation)value;
            }
        }

        protected override void OnLoad()
        {
            // Rotate Trigger
            if ((Orientation & PostProcessOrientation.RotatedClockwise) == PostProcessOrientation.RotatedClockwise)
            {
                rotate_ = true;
                base.outputFilePostProcess_.Rotate = true;
            }
            else
            {
                rotate_ = false;
                base.outputFilePostProcess_.Rotate = false;
            }
            // Output
            CreateRegions();

            // Process Setup
            PostProcessEngine_.Router.Route.Add(orientationWorker_);
            base.outputFilePostProcess_.PostProcess = this;
            // Records the applied orientation under the key method, with the enum's name as its
            // value.
            DataModified = CreateMetaDataString();
        }

        private System.Collections.Generic.Dictionary<string, object> CreateMetaDataString()
        {
            System.Collections.Generic.Dictionary<string, object> dict = new System.Collections.Generic.Dictionary<string, object>
            {
                { "method", Orientation.ToString() }
            };
            return dict;
        }

        /// <summary>
        /// Stores the transformed regions on this step and on the output file post-process, so both
        /// read the same collection.
        /// </summary>
        private RegionOfInterestCollection CreateRegions()
        {
            outputRegions_ = Transform();
            base.outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection = outputRegions_;
            return outputRegions_;
        }

        /// <summary>
        /// Works out the output canvas size, then maps each input region onto it. Width and height
        /// start from the active area, swapped when the input file is already rotated clockwise,
        /// and grow to fit any region's binned size. Example: an active area of 100 by 50 with no
        /// rotation and a region 400 wide with XBinning 2 gives width 200 and height 50. The
        /// division is integer division, so 5 / 2 is 2.
        /// </summary>
        private RegionOfInterestCollection Transform()
        {
            int width = ReadFileInfo_.ActiveAreaWidth;
            int height = ReadFileInfo_.ActiveAreaHeight;
            if (((PostProcessOrientation)ReadFileInfo_.Orientation & PostProcessOrientation.RotatedClockwise) == PostProcessOrientation.RotatedClockwise)
            {
                width = ReadFileInfo_.ActiveAreaHeight;
                height = ReadFileInfo_.ActiveAreaWidth;
            }

            foreach (RegionOfInterest regionOfInterest in ReadFileInfo_.RegionOfInterests)
            {
                if (regionOfInterest.Width / regionOfInterest.XBinning > width)
                    width = regionOfInterest.Width / regionOfInterest.XBinning;
                if (regionOfInterest.Height / regionOfInterest.YBinning > height)
                    height = regionOfInterest.Height / regionOfInterest.YBinning;
            }

            System.Collections.Generic.List<RegionOfInterest> transformedRegions = new System.Collections.Generic.List<RegionOfInterest>();

            // The converter maps from the file's orientation to the output's resultant
            // orientation, within the canvas size computed above.
            ImageCoordinateConverter imageCoordinateConverter = new ImageCoordinateConverter(ReadFileInfo_.Orientation, width, height, base.outputFilePostProcess_.ResultantOrientaion());

            foreach (RegionOfInterest regionOfInterest in ReadFileInfo_.RegionOfInterests)
            {
                RegionOfInterest newRegion = imageCoordinateConverter.ConvertToRegion(regionOfInterest);
                transformedRegions.Add(newRegion);
            }

            RegionOfInterestCollection transformedRois = new RegionOfInterestCollection(transformedRegions);
            return transformedRois;
        }

        protected override ValidationResults OnValidate(bool DoItOrTryIt)
        {
            return Validator_.Validate();
        }

        protected override void OnCompleted(object sender, AsyncCompletedEventArgs e)
        {
        }
    }
}
