/*
 * Adds blemish correction to a post-processing route. Setting ReferenceFileName passes the path to
 * the correction worker and to the validator, and wraps it in a FileInfo for the validator.
 * OnValidate then runs that validator, which builds the defective regions for a .csv reference.
 * OnLoad hands those regions to the worker it appends to the engine's route, and OnCompleted
 * closes the FileInfo, so the reference file must be set before either of them runs.
 */
using System.ComponentModel;
using System.Collections.Generic;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    public class BlemishPostProcess : PostProcessBase, IPPReferenceFile
    {
        private FileInfo blemishCorrectFileInfo_;
        private BlemishCorrectionWorker blemishCorrectionWorker_;
        
        public BlemishPostProcess() : base("BlemishCorrection")
        {
            // OnLoad and ReadBlemishCorrectionFileInfo cast Validator_ back to
            // ReferenceFileValidator, so it must stay of that type.
            Validator_ = new ReferenceFileValidator();
            blemishCorrectionWorker_ = new BlemishCorrectionWorker();
        }

        public string ReferenceFileName
        {
            get
            {
                return FileValidator_.ReferenceFileName;
            }
            set
            {
                blemishCorrectionWorker_.DefectMapFullPath = value;
                FileValidator_.ValidateInputFile(value);
                FileValidator_.ReferenceFileName = value;
                // Must come after the line above, because ReadBlemishCorrectionFileInfo reads the
                // ReferenceFileName property rather than its argument, and the validator's Info
                // setter copies that file's full path for Validate.
                ReadBlemishCorrectionFileInfo(value);
            }
        }

        protected override void OnLoad()
        {
            var orientation = ReadFileInfo_.Orientation;
            SetRegions();
            // Set only when Validate reached the blemish path and built the regions; otherwise it
            // is still null here.
            CreateDefectROI defectiveRegions = ((ReferenceFileValidator)(Validator_)).DefectiveRegions;
            PostProcessEngine_.Router.Route.Add(blemishCorrectionWorker_);

            blemishCorrectionWorker_.DefectiveRegions = defectiveRegions;

            outputFilePostProcess_.PostProcess = this;

            DataModified = CreateMetaDataString();
        }

        protected override ValidationResults OnValidate(bool DoItOrTryIt)
        {
            return Validator_.Validate();
        }

        protected override void OnCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Closes the FileInfo opened by the most recent ReferenceFileName assignment.
            blemishCorrectFileInfo_.Close();
        }

        private Dictionary<string, object> CreateMetaDataString()
        {
            Dictionary<string, object> mdForDefectMap = new Dictionary<string, object>();
            mdForDefectMap.Add("definition", ReferenceFileName);
            return mdForDefectMap;
        }

        void ReadBlemishCorrectionFileInfo(string name) 
        {
            blemishCorrectFileInfo_ = new FileInfo(ReferenceFileName);
            ((ReferenceFileValidator)(Validator_)).Info = blemishCorrectFileInfo_;
        }

        private RegionOfInterestCollection SetRegions()
        {
            var processROI = outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection;
            // Seeds the result regions with the input regions only when none are set yet; OnLoad
            // ignores the returned collection.
            if (processROI == null)
            {
                outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection = outputFilePostProcess_.InputRegions;
            }

            return outputFilePostProcess_.InputRegions;
        }
    }
}
