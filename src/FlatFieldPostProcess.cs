/*
 * Wraps a flat-field correction worker as a named post process tied to a reference file. Setting
 * ReferenceFileName pushes the path to the worker, validates it, and opens the file's info for the
 * reference validator. OnLoad then adds the worker to the engine's route and records the reference
 * name as metadata. OnCompleted closes the file info opened by the setter.
 */
using System.Collections.Generic;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    public class FlatFieldPostProcess : PostProcessBase, IPPReferenceFile
    {
        private TorleTo.DataStorage.FileInfo flatFieldFileInfo_;
        private RegionOfInterestCollection referenceRegions_;
        private ImageOrientation referenceOrientation_;
        private FlatFieldWorker flatFieldWorker_;

        public FlatFieldPostProcess() : base("FlatfieldCorrection")
        {
            Validator_ = new ReferenceFileValidator();
            flatFieldWorker_ = new FlatFieldWorker();
        }

        public string ReferenceFileName
        {
            get
            {
                return FileValidator_.ReferenceFileName; 
            }
            // The worker receives the path before validation runs, so it already holds the new
            // value if a later step throws.
            set
            {
                flatFieldWorker_.ReferenceFullPath = value;
                FileValidator_.ValidateInputFile(value);
                FileValidator_.ReferenceFileName = value;
                ReadFlatfieldFileInfo(value);
            }
        }

        protected override void OnCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            flatFieldFileInfo_.Close();
        }

        protected override void OnLoad()
        {
            PostProcessEngine_.Router.Route.Add(flatFieldWorker_);
            outputFilePostProcess_.PostProcess = this;

            DataModified = CreateMetaDataString();
        }

        /// <summary>
        /// The flag is not consulted; the result comes from the ReferenceFileValidator built in the
        /// constructor.
        /// </summary>
        protected override ValidationResults OnValidate(bool DoItOrTryIt)
        {
            return Validator_.Validate();
        }

        #region Private method
        private Dictionary<string, object> CreateMetaDataString()
        {
            return new Dictionary<string, object>
                {
                    { "reference", ReferenceFileName },
                };
        }
        
        /// <summary>
        /// Caches the reference's regions and orientation. The cast relies on Validator_ being the
        /// ReferenceFileValidator created in the constructor.
        /// </summary>
        private void ReadFlatfieldFileInfo(string name)
        {
            flatFieldFileInfo_ = new TorleTo.DataStorage.FileInfo(name);
            referenceRegions_ = flatFieldFileInfo_.RegionOfInterests;
            referenceOrientation_ = flatFieldFileInfo_.Orientation;

            ((ReferenceFileValidator)Validator_).Info = flatFieldFileInfo_;
        }
        #endregion
    }
}
