/*
 * Subtracts a reference background from frame data by pairing a BackGroundSubtractionWorker, which
 * does the subtraction on the route, with a ReferenceFileValidator that checks the reference file.
 * ReferenceFileName has to be set first: its setter hands the path to the worker, validates the
 * file and opens its file info. That file info feeds the validator and supplies the stored
 * reference regions and orientation. OnLoad then puts the worker on the engine's route and records
 * the reference name as metadata, and OnCompleted closes the file info.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using MediaCy.IQL.Operations;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// This PostProcess calculates and removes the background from the dataframes.
    /// </summary>
    public class BackGroundPostProcess : PostProcessBase, IPPReferenceFile
    {
        public BackGroundPostProcess()
            : base("BackgroundCorrection")
        {
            Validator_ = new ReferenceFileValidator();
            backGroundSubtractionWorker_ = new BackGroundSubtractionWorker();
        }

        private FileInfo backGroundSubtractionFileInfo_;

        private RegionOfInterestCollection referenceRegions_;

        private ImageOrientation referenceOrientation_;

        private BackGroundSubtractionWorker backGroundSubtractionWorker_;

        public string ReferenceFileName
        {
            get { return FileValidator_.ReferenceFileName; }
            set
            {
                backGroundSubtractionWorker_.ReferenceFullPath = value;
                FileValidator_.ValidateInputFile(value);
                FileValidator_.ReferenceFileName = value;
                ReadBackGroundFileInfo(value);
            }
        }

        protected override void OnLoad()
        {
            PostProcessEngine_.Router.Route.Add(backGroundSubtractionWorker_);
            outputFilePostProcess_.PostProcess = this;
            DataModified = CreateMetaDataString();
        }

        protected override ValidationResults OnValidate(bool DoItOrTryIt)
        {
            return Validator_.Validate();
        }

        protected override void OnCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // The file info is null until ReferenceFileName has been set, so completing without a
            // reference throws here.
            backGroundSubtractionFileInfo_.Close();
        }

        private Dictionary<string, object> CreateMetaDataString()
        {
            return new Dictionary<string, object>()
            {
                {"reference", ReferenceFileName},
            };
        }

        private void ReadBackGroundFileInfo(string name)
        {
            backGroundSubtractionFileInfo_ = new FileInfo(name);
            // Keeps the reference file's regions and orientation next to the open file info; the
            // cast below relies on Validator_ still holding the constructor's
            // ReferenceFileValidator.
            referenceRegions_ = backGroundSubtractionFileInfo_.RegionOfInterests;
            referenceOrientation_ = backGroundSubtractionFileInfo_.Orientation;
            (Validator_ as ReferenceFileValidator).Info = backGroundSubtractionFileInfo_;
        }
    }
}
