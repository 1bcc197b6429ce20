/*
 * Builds and checks the file-name constraints for four online corrections that read a reference or
 * definition file. The abstract base subscribes to its worker's InputFormatChanged event. On each
 * change, BuildConstraints replaces the sealed DataProcessValidator built from the worker's input
 * format. When the format is new or has changed, it also asks the subclass for an independent
 * error constraint, a dependent error constraint and a dependent warning constraint, then raises
 * DependentConstraintChanged. InitializeValues must run once to pick the file-name and related
 * settings out of a settings dictionary. Validate in each subclass runs the full correction check
 * on the current file name, and CreateValidationResult maps each reported error and warning to the
 * settings that caused it.
 */
namespace TorleTo.DataProcessing.Setting
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using TorleTo.DataStorage;
    using TorleTo.SensingDevices;
    using TorleTo.SupportServices.Validation;

    /// <summary>
    /// Holds the shared state for one correction: the worker whose input format drives rebuilding,
    /// the enable setting, the settings found by InitializeValues, and the three constraints that
    /// subclasses assign while BuildConstraints runs.
    /// </summary>
    internal abstract class DataProcessInputFileConstraintManagerImplementor : IConstraintManagerImplementor<StringConstraint, string>, IFileValidatorImplementor
    {
        /// <summary>
        /// Settings-dictionary key supplied by the subclass; InitializeValues uses it to find
        /// filenameSetting_.
        /// </summary>
        private string correctionFileName_;
        /// <summary>
        /// Replaced on every input format change; it stays null until the first InputFormatChanged
        /// notification, and until then each Validate returns null.
        /// </summary>
        protected DataProcessValidator validator_;

        private DataWorker dataWorker_;
        /// <summary>
        /// Gates each subclass's Validate, and is appended to the error and warning setting lists
        /// whenever either list has entries.
        /// </summary>
        protected CollectionSetting<bool> settingEnable_;
        protected StringSetting filenameSetting_;
        private RegionsOfInterestSetting sourceRegions_;
        private CollectionSetting<ImageOrientation> OrientationSetting_;
        private Setting<int> activeAreaHeightSetting_;
        private Setting<int> activeAreaWidthSetting_;

        /// <summary>
        /// Set by BuildDependentWarning; it is reported as the warning constraint of a validation
        /// result.
        /// </summary>
        protected DataProcessInputFileConstraint TightestConstraint_;
        /// <summary>
        /// Set by BuildDependentError; it is reported as the error constraint of a validation
        /// result and is carried by DependentConstraintChanged.
        /// </summary>
        protected DataProcessInputFileConstraint TightestErrorConstraint_;
        /// <summary>
        /// Set by BuildIndependentError on the first rebuild; later rebuilds reuse this same object
        /// instead of calling it again.
        /// </summary>
        protected DataProcessInputFileConstraint LoosestErrorConstraint_;

        /// <summary>
        /// Replaced as a whole by each rebuild that goes ahead, and null until the first one.
        /// </summary>
        public ReadOnlyCollection<StringConstraint> Constraints { get; private set; }
        public StringConstraint TightestConstraint { get { return TightestConstraint_; } }
        public StringConstraint TightestErrorConstraint { get { return TightestErrorConstraint_; } }
        public StringConstraint LoosestErrorConstraint { get { return LoosestErrorConstraint_; } }

        public DataProcessInputFileConstraintManagerImplementor(string correctionFileName, DataWorker dataWorker, CollectionSetting<bool> settingEnable)
        {
            correctionFileName_ = correctionFileName;
            dataWorker_ = dataWorker;
            settingEnable_ = settingEnable;

            // The worker's event holds a reference to this object until Dispose removes the
            // handler.
            dataWorker_.InputFormatChanged += Worker_InputFormatChanged;
        }

        public abstract ValidationResult Validate();
        protected abstract void BuildIndependentError(List<StringConstraint> listOfConstraints);
        protected abstract void BuildDependentError(List<StringConstraint> listOfConstraints);
        protected abstract void BuildDependentWarning(List<StringConstraint> listOfConstraints);

        /// <summary>
        /// Occurs when the dependent is changed. (for example due to input format change) 
        /// It should be THE way to inform other subscibers on dependent change. not RaiseDependentConstraintChange For example gui
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<StringConstraint>> DependentConstraintChanged;
  
        /// <summary>
        ///  Dispose -- dispose the object properly, there could be asynchronous call to the object, we need to avoid proper disposal once the object is disposed
        /// </summary>
        public void Dispose()
        {
            // Until this runs, every input format change on the worker still calls
            // BuildConstraints on this object.
            dataWorker_.InputFormatChanged -= Worker_InputFormatChanged;
        }

        /// <summary>
        /// Initialize values and set events for constraints validator
        /// </summary>
        public void InitializeValues(Dictionary<string, Setting> DPSettings, RouteDataFormat inputFormat)
        {
            if ((DPSettings == null) || (inputFormat == null))
                throw new ArgumentNullException("DataProcessInputFileConstraintManagerImplementor::InitializeValue = DatatProcess assembly");
            // The repeat-call guard keys off filenameSetting_, so it only trips once an earlier
            // call has found the correction key as a StringSetting.
            if (filenameSetting_ != null)
                throw new InvalidOperationException("ConstraintManagerImpl::RegisterFileValidatorEvents - called more than once");

            Setting setting;
            // A key that is absent, or whose setting is of another type, leaves the matching field
            // null; CreateValidationResult may then add that null to its setting lists.
            if (DPSettings.TryGetValue("Camera.ReadoutControl.RegionsOfInterest.Result", out setting)) sourceRegions_ = setting as RegionsOfInterestSetting;
            if (DPSettings.TryGetValue(correctionFileName_, out setting)) filenameSetting_ = setting as StringSetting;
            if (DPSettings.TryGetValue("Camera.Sensor.Layout.ActiveArea.Height", out setting)) activeAreaHeightSetting_ = setting as Setting<int>;
            if (DPSettings.TryGetValue("Camera.Sensor.Layout.ActiveArea.Width", out setting)) activeAreaWidthSetting_ = setting as Setting<int>;
            if (DPSettings.TryGetValue("Camera.Experiment.Acquisition.Orientation.Result", out setting)) OrientationSetting_ = setting as CollectionSetting<ImageOrientation>;
            // An input format the worker already has is kept; the argument only fills an empty
            // one.
            if ((null == dataWorker_.InputFormat) && (inputFormat != null))
                dataWorker_.InputFormat = inputFormat;
        }

        /// <summary>
        /// Turns a validator failure into a ValidationResult whose subject is the file-name
        /// setting, listing separately the settings implicated by errors and by warnings.
        /// </summary>
        protected ValidationResult CreateValidationResult(DataProcessValidationFailure result)
        {
            // A null failure, or one with no errors and no warnings, means there is nothing to
            // report, so the caller gets null.
            if (result == null || (result.Errors.Count == 0 && result.Warnings.Count == 0))
            {
                return null;
            }

            Setting setting1 = filenameSetting_;

            List<Setting> warningSettings = new List<Setting>();
            List<Setting> errorSettings = new List<Setting>();

            // Most errors implicate only the enable setting, which is added after the loop, and
            // two errors add specific settings. Any error not listed here throws, so each new
            // DataProcessError member must be given a case.
            foreach (DataProcessError current in result.Errors)
            {
                DataProcessError currentAfterSwitch = current;
                switch (currentAfterSwitch)
                {
                    case DataProcessError.InputFrameRegionEmpty:
                    case DataProcessError.SoftwareBinningNotApplicable:
                    case DataProcessError.InputFrameRegionCountTooLarge:
                    case DataProcessError.InputFrameRegionBinningMismatch:
                    case DataProcessError.InputFrameRegionsTooLarge:
                    case DataProcessError.InputFrameRegionOutOfBounds:
                    case DataProcessError.InputFrameRegionOverlap:
                    case DataProcessError.BackgroundCorrectionTimeSeriesRequired:
                    case DataProcessError.BackgroundCorrectionReferencePathInvalid:
                    case DataProcessError.BackgroundCorrectionReferenceDirectoryNotFound:
                    case DataProcessError.BackgroundCorrectionReferenceFileNotFound:
                    case DataProcessError.BackgroundCorrectionReferenceFileNotSpe:
                    case DataProcessError.BackgroundCorrectionReferenceUnsupportedSpeFileVersion:
                    case DataProcessError.BackgroundCorrectionInputFrameFormatDataTypeMismatch:
                    case DataProcessError.BackgroundCorrectionInputFrameRegionCountMismatch:
                    case DataProcessError.BackgroundCorrectionInputFrameRegionWidthMismatch:
                    case DataProcessError.BackgroundCorrectionInputFrameRegionHeightMismatch:
                    case DataProcessError.BackgroundCorrectionInputFrameRegionsMismatch:
                    case DataProcessError.FlatfieldCorrectionReferencePathInvalid:
                    case DataProcessError.FlatfieldCorrectionReferenceDirectoryNotFound:
                    case DataProcessError.FlatfieldCorrectionReferenceFileNotFound:
                    case DataProcessError.FlatfieldCorrectionReferenceFileNotSpe:
                    case DataProcessError.FlatfieldCorrectionReferenceUnsupportedSpeFileVersion:
                    case DataProcessError.FlatfieldCorrectionInputFrameFormatDataTypeMismatch:
                    case DataProcessError.FlatfieldCorrectionInputFrameRegionCountMismatch:
                    case DataProcessError.FlatfieldCorrectionInputFrameRegionWidthMismatch:
                    case DataProcessError.FlatfieldCorrectionInputFrameRegionHeightMismatch:
                    case DataProcessError.FlatfieldCorrectionInputFrameRegionsMismatch:
                    case DataProcessError.FlatfieldCorrectionInputFrameFormatDependFramesNotAllowed:
                    case DataProcessError.IntensityCalibrationReferencePathInvalid:
                    case DataProcessError.IntensityCalibrationReferenceDirectoryNotFound:
                    case DataProcessError.IntensityCalibrationReferenceFileNotFound:
                    case DataProcessError.IntensityCalibrationReferenceFileNotSpe:
                    case DataProcessError.IntensityCalibrationReferenceUnsupportedSpeFileVersion:
                    case DataProcessError.IntensityCalibrationInputFrameFormatDataTypeMismatch:
                    case DataProcessError.IntensityCalibrationInputFrameRegionCountMismatch:
                    case DataProcessError.IntensityCalibrationInputFrameRegionWidthMismatch:
                    case DataProcessError.IntensityCalibrationInputFrameRegionHeightMismatch:
                    case DataProcessError.IntensityCalibrationInputFrameRegionsMismatch:
                    case DataProcessError.IntensityCalibrationUnsupportedNormalizationMethod:
                    case DataProcessError.IntensityCalibrationInputFrameFormatDependFramesNotAllowed:
                    case DataProcessError.IntensityCalibrationPhotonFluxEstimationMissingInput:
                    case DataProcessError.IntensityCalibrationPhotonFluxEstimatorCreationFailed:
                    case DataProcessError.IntensityCalibrationInputFrameFormatSamplesPerPixelInvalid:
                    case DataProcessError.BlemishCorrectionDefinitionFilePathInvalid:
                    case DataProcessError.BlemishCorrectionDefinitionFileDirectoryNotFound:
                    case DataProcessError.BlemishCorrectionDefinitionFileNotFound:
                    case DataProcessError.BlemishCorrectionDefinitionFileInvalid:
                    case DataProcessError.BlemishCorrectionInputFrameRegionCountMismatch:
                    case DataProcessError.BlemishCorrectionInputFrameRegionWidthMismatch:
                    case DataProcessError.BlemishCorrectionInputFrameRegionHeightMismatch:
                    case DataProcessError.BlemishCorrectionInputFrameRegionsMismatch:
                    case DataProcessError.BlemishCorrectionDefectMapCreation:
                    case DataProcessError.CrossSectionInputRegionXBinningMismatch:
                    case DataProcessError.CrossSectionInputRegionYBinningMismatch:
                    case DataProcessError.CrossSectionInputRegionBinningMismatch:
                    case DataProcessError.CrossSectionInputRegionDimensionMismatch:
                    case DataProcessError.CrossSectionInputRegionLocationMismatch:
                    case DataProcessError.StackAccumulationInputFrameRegionCountMismatch:
                    case DataProcessError.StackAccumulationInputFrameFormatSPPMismatch:
                    case DataProcessError.StackAccumulationInputFrameRegionSizeMismatch:
                    case DataProcessError.StackAccumulationInputFrameRegionBinningMismatch:
                        break;
                    // Example: errors {SoftwareBinningInputFrameFormatRegionsEnabled,
                    // BackgroundCorrectionReferenceFileNotFound} give errorSettings =
                    // [sourceRegions_, settingEnable_].
                    case DataProcessError.SoftwareBinningInputFrameFormatRegionsEnabled:
                        {
                            errorSettings.Add(sourceRegions_);
                            break;
                        }
                    case DataProcessError.BlemishCorrectionInputFrameFormatActiveAreaDimensionsMismatch:
                        {
                            errorSettings.Add(activeAreaHeightSetting_);
                            errorSettings.Add(activeAreaWidthSetting_);
                            break;
                        }
                    default:
                        {
                            throw new InvalidOperationException("DataProcessInputFileConstraintManagerImplementor::CreateValidationResult - Error not found " + current.ToString());
                        }
                }
            }
            // Added once for the whole list, after any specific settings.
            if (result.Errors.Count > 0)
            {
                errorSettings.Add(settingEnable_);
            }
            // Warnings use the same mapping, and an unlisted warning throws. The lists are not
            // deduplicated, so SingleRegion and FullSensorArea warnings together add
            // sourceRegions_ twice.
            foreach (DataProcessWarning current2 in result.Warnings)
            {
                DataProcessWarning currentAfterSwitch2 = current2;
                switch (currentAfterSwitch2)
                {
                    case DataProcessWarning.BlemishCorrectionInputFrameFormatActiveAreaDimensionsMismatch:
                        {
                            warningSettings.Add(activeAreaHeightSetting_);
                            warningSettings.Add(activeAreaWidthSetting_);
                            break;
                        }
                    case DataProcessWarning.IntensityCalibrationInputCameraOrientationRequired:
                        {
                            warningSettings.Add(OrientationSetting_);
                            break;
                        }
                    case DataProcessWarning.BlemishCorrectionInputFrameFormatSingleRegion:
                    case DataProcessWarning.BlemishCorrectionInputFrameFormatFullSensorArea:
                        {
                            warningSettings.Add(sourceRegions_);
                            break;
                        }
                    default:
                        {
                            throw new InvalidOperationException("DataProcessInputFileConstraintManagerImplementor::CreateValidationResult - Warning not found " + current2.ToString());
                        }
                }
            }
            if (result.Warnings.Count > 0)
            {
                warningSettings.Add(settingEnable_);
            }

            // Each constraint slot is filled only when its list is non-empty: a failure with
            // warnings only yields a null error constraint and TightestConstraint_ in the second
            // slot.
            Constraint errorTightConstraint = (result.Errors.Count > 0) ? TightestErrorConstraint_ : null;
            Constraint loosestConstraint = (result.Warnings.Count > 0) ? TightestConstraint_ : null;

            // The first argument is always false, since the case with nothing to report returned
            // null above.
            return new ValidationResult(false, setting1, errorTightConstraint, loosestConstraint, new ReadOnlyCollection<Setting>(errorSettings), new ReadOnlyCollection<Setting>(warningSettings));
        }
        /// <summary>
        /// Rebuilds the constraints only when CreateValidator reports a new or changed format;
        /// otherwise the previous Constraints stay, although validator_ has already been replaced.
        /// </summary>
        private void BuildConstraints()
        {
            if (CreateValidator() == false)
                return;

            List<StringConstraint> list = new List<StringConstraint>();
            // The independent constraint is built on the first rebuild and reused afterwards. Its
            // delegate is a method group bound to the validator that existed then. The dependent
            // constraints' lambdas instead read validator_ on each call, so they follow later
            // replacements.
            if (LoosestErrorConstraint_ == null)
            {
                BuildIndependentError(list);
            }
            else
            {
                list.Add(LoosestErrorConstraint_);
            }

            // The list is ordered independent error, dependent error, dependent warning. The
            // change event fires only after Constraints holds the new list.
            BuildDependentError(list);
            BuildDependentWarning(list);

            Constraints = new ReadOnlyCollection<StringConstraint>(list);

            RaiseDependentConstraintChange();
        }
        /// <summary>
        /// Returns true when there was no earlier validator, when the region formats differ from
        /// the earlier validator's, or when the worker has a sensor format that differs from the
        /// earlier one. A new validator is created and sealed in every case. Example: a second call
        /// with equal region formats and a null sensor format returns false.
        /// </summary>
        private bool CreateValidator()
        {
            bool pendingPreviousFrameFormat = false;
            if (null == validator_)
                pendingPreviousFrameFormat = true;
            else if (validator_ != null)
            {
                if (!dataWorker_.InputFormat.FrameFormat.RegionFormats.Equals(validator_.InputFrameFormat.RegionFormats) ||
                    (dataWorker_.InputFormat.SensorFormat != null && !dataWorker_.InputFormat.SensorFormat.Equals(validator_.InputSensorFormat)))
                    pendingPreviousFrameFormat = true;
            }

            // The new validator takes the worker's current frame and sensor formats before Seal;
            // if the worker has no input format, it is sealed without them.
            validator_ = new DataProcessValidator();
            if (dataWorker_.InputFormat != null)
            {
                validator_.InputFrameFormat = dataWorker_.InputFormat.FrameFormat;
                validator_.InputSensorFormat = dataWorker_.InputFormat.SensorFormat;
            }

            validator_.Seal();

            return pendingPreviousFrameFormat;
        }
        private void RaiseDependentConstraintChange()
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot make the call hit null.
            EventHandler<PropertyChangedEventArgs<StringConstraint>> handler = DependentConstraintChanged;
            if (handler != null)
            {
                // Subscribers receive the dependent error constraint that the rebuild has just
                // replaced.
                PropertyChangedEventArgs<StringConstraint> arguments = new PropertyChangedEventArgs<StringConstraint>(TightestErrorConstraint_);
                handler(this, arguments);
            }
        }

        /// <summary>
        /// Sender and arguments are ignored; every notification leads to BuildConstraints.
        /// </summary>
        private void Worker_InputFormatChanged(object sender, PropertyChangedEventArgs<RouteDataFormat> e)
        {
            BuildConstraints();
        }
    }

    /// <summary>
    /// Background correction: reads its reference-file setting and validates .spe references
    /// through the validator's background-correction checks.
    /// </summary>
    internal class BackGroundConstraintManagerImplementor : DataProcessInputFileConstraintManagerImplementor
    {
        internal BackGroundConstraintManagerImplementor(DataWorker dataWorker, CollectionSetting<bool> settingEnable) :
            base("Camera.Experiment.OnlineCorrections.BackgroundCorrection.ReferenceFile", dataWorker, settingEnable)
        { }
        public override ValidationResult Validate()
        {
            // Nothing is reported while the correction is disabled, or before the first input
            // format change has created a validator.
            if ((settingEnable_.Value == false) || (validator_ == null))
                return null;

            // Runs the full background check on the current file name, then lets the base class
            // map the failure to settings.
            DataProcessValidationFailure result = validator_.ValidateBackgroundCorrection(filenameSetting_.Value, true);

            return CreateValidationResult(result);
        }
        /// <summary>
        /// The independent error constraint checks the name as a full .spe path through the
        /// validator's reference-path method, without using the input format.
        /// </summary>
        protected override void BuildIndependentError(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.FullPath, "spe", true),
                    validator_.ValidateBackgroundCorrectionReferenceFullPath,
                    false,
                    false);
            LoosestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Independent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(LoosestErrorConstraint_);
        }
        protected override void BuildDependentError(List<StringConstraint> listOfConstraints)
        {
            // The dependent error constraint accepts a directory-style path and runs the whole
            // background check against the validator built from the current input format.
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "spe", true),
                    v => { return validator_.ValidateBackgroundCorrection(v, true); },
                    false,
                    false);
            TightestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(TightestErrorConstraint_);
        }
        protected override void BuildDependentWarning(List<StringConstraint> listOfConstraints)
        {
            // Built like the error constraint, but with the last flag true and registered with
            // Warning severity.
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "spe", true),
                    v => { return validator_.ValidateBackgroundCorrection(v, true); },
                    false,
                    true);

            TightestConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Warning, constraint);

            listOfConstraints.Add(TightestConstraint_);
        }
    }

    /// <summary>
    /// Flat-field correction: same layout as the background class, with its own reference-file key
    /// and the validator's flat-field checks.
    /// </summary>
    internal class FlatFieldConstraintManagerImplementor : DataProcessInputFileConstraintManagerImplementor
    {
        internal FlatFieldConstraintManagerImplementor(DataWorker dataWorker, CollectionSetting<bool> settingEnable) :
            base("Camera.Experiment.OnlineCorrections.FlatfieldCorrection.ReferenceFile", dataWorker, settingEnable)
        { }

        public override ValidationResult Validate()
        {
            // A disabled correction, or no validator yet, yields no result.
            if ((settingEnable_.Value == false) || (validator_ == null))
                return null;

            DataProcessValidationFailure result = validator_.ValidateFlatfieldCorrection(filenameSetting_.Value, true);

            return CreateValidationResult(result);
        }
        /// <summary>
        /// Full-path .spe check through the flat-field reference-path method, built on the first
        /// rebuild only.
        /// </summary>
        protected override void BuildIndependentError(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.FullPath, "spe", true),
                    validator_.ValidateFlatfieldCorrectionReferenceFullPath,
                    false,
                    false);
            LoosestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Independent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(LoosestErrorConstraint_);
        }
        protected override void BuildDependentError(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "spe", true),
                    v => { return validator_.ValidateFlatfieldCorrection(v, true); },
                    false,
                    false);
            TightestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(TightestErrorConstraint_);
        }
        /// <summary>
        /// Differs from BuildDependentError only in the last flag and the Warning severity.
        /// </summary>
        protected override void BuildDependentWarning(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "spe", true),
                    v => { return validator_.ValidateFlatfieldCorrection(v, true); },
                    false,
                    true);

            TightestConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Warning, constraint);

            listOfConstraints.Add(TightestConstraint_);
        }
    }

    /// <summary>
    /// Intensity calibration: validates the reference file with PhotonFlux as the fixed
    /// normalization, both in Validate and in the dependent constraints.
    /// </summary>
    internal class IntensityCalibrationConstraintManagerImplementor : DataProcessInputFileConstraintManagerImplementor
    {
        internal IntensityCalibrationConstraintManagerImplementor(DataWorker dataWorker, CollectionSetting<bool> settingEnable) :
            base("Camera.Experiment.OnlineCorrections.IntensityCalibration.ReferenceFile", dataWorker, settingEnable)
        { }
        public override ValidationResult Validate()
        {
            if ((settingEnable_.Value == false) || (validator_ == null))
                return null;

            DataProcessValidationFailure result = validator_.ValidateIntensityCalibration(filenameSetting_.Value, IntensityCalibrationNormalization.PhotonFlux, true);

            return CreateValidationResult(result);
        }
        protected override void BuildIndependentError(List<StringConstraint> listOfConstraints)
        {
            // Unlike the other three classes, the independent constraint here passes true as the
            // fourth argument.
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.FullPath, "spe", true),
                    validator_.ValidateIntensityCalibrationReferenceFullPath,
                    true,
                    false);
            LoosestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Independent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(LoosestErrorConstraint_);
        }
        protected override void BuildDependentError(List<StringConstraint> listOfConstraints)
        {
            // Uses the same PhotonFlux normalization as Validate, so the constraint and the check
            // agree.
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "spe", true),
                    v => { return validator_.ValidateIntensityCalibration(v, IntensityCalibrationNormalization.PhotonFlux, true); },
                    false,
                    false);

            TightestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(TightestErrorConstraint_);
        }
        protected override void BuildDependentWarning(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "spe", true),
                    v => { return validator_.ValidateIntensityCalibration(v, IntensityCalibrationNormalization.PhotonFlux, true); },
                    false,
                    true);

            TightestConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Warning, constraint);

            listOfConstraints.Add(TightestConstraint_);
        }
    }

    /// <summary>
    /// Blemish correction: validates a .csv definition file rather than an .spe reference; the
    /// constructor takes a BlemishCorrectionWorker and hands it to the base as its worker.
    /// </summary>
    internal class BlemishCorrectionConstraintManagerImplementor : DataProcessInputFileConstraintManagerImplementor
    {
        internal BlemishCorrectionConstraintManagerImplementor(BlemishCorrectionWorker dataWorker, CollectionSetting<bool> settingEnable) :
            base("Camera.Experiment.OnlineCorrections.BlemishCorrection.DefinitionFile", dataWorker, settingEnable)
        { }
        public override ValidationResult Validate()
        {
            if ((settingEnable_.Value == false) || (validator_ == null))
                return null;

            // Runs the full blemish check; its active-area and region warnings are the ones
            // CreateValidationResult maps to the active-area and region settings.
            DataProcessValidationFailure result = validator_.ValidateBlemishCorrection(filenameSetting_.Value, true);

            return CreateValidationResult(result);
        }
        protected override void BuildIndependentError(List<StringConstraint> listOfConstraints)
        {
            // Full-path check with the csv extension, through the defect-map path method.
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.FullPath, "csv", true),
                    validator_.ValidateBlemishCorrectionDefectMapFullPath,
                    false,
                    false);
            LoosestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Independent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(LoosestErrorConstraint_);
        }
        protected override void BuildDependentError(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                                new PathValidator(PathValidationRules.Directory, "csv", true),
                                v => { return validator_.ValidateBlemishCorrection(v, true); },
                                false,
                                false);

            TightestErrorConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Error, constraint);

            listOfConstraints.Add(TightestErrorConstraint_);
        }
        /// <summary>
        /// The warning constraint repeats the error constraint with the last flag true.
        /// </summary>
        protected override void BuildDependentWarning(List<StringConstraint> listOfConstraints)
        {
            DataProcessInputFileConstraintImplementor constraint = new DataProcessInputFileConstraintImplementor(PathValidator.InvalidVisibleCharacters,
                    new PathValidator(PathValidationRules.Directory, "csv", true),
                    v => { return validator_.ValidateBlemishCorrection(v, true); },
                    false,
                    true);

            TightestConstraint_ = new DataProcessInputFileConstraint(ConstraintScope.Dependent, ConstraintSeverity.Warning, constraint);

            listOfConstraints.Add(TightestConstraint_);
        }
    }
}
