/*
 * Supplies constraints and path validation for a reference file name setting. The constructor
 * stores the key of that setting. InitializeValues then finds that setting and a regions setting
 * among the data-process settings, subscribes to the file name's value and relevance changes, and
 * builds one error-level path constraint. Validate checks the current path with the PathValidator
 * created for that constraint. Each change of value or relevance raises DependentConstraintChanged
 * carrying the error constraint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TorleTo.SupportServices.Validation;

namespace TorleTo.DataProcessing.Setting
{
    public class FileWorkerConstraintsManagerImplementor : IConstraintManagerImplementor<StringConstraint, string>,
                                                      IFileValidatorImplementor
    {
        //  Variable
        private List<StringConstraint> ListOfConstraints_ = new List<StringConstraint>();
        private PathValidator pathValidator_;
        private String CorrectionFileName_;
        private StringSetting FilenameSetting_;
        private RegionsOfInterestSetting sourceRegions_;

        // Propertys
        private Boolean IsRelevant_;
        /// <summary>
        /// Wraps ListOfConstraints_, so it shows the single constraint added by BuildConstraints.
        /// </summary>
        private ReadOnlyCollection<StringConstraint> Constraints_;
        private StringConstraint TightestConstraint_;
        private StringConstraint TightestErrorConstraint_;
        private StringConstraint LoosestErrorConstraint_;


        // Events
        public event EventHandler<PropertyChangedEventArgs<StringConstraint>> DependentConstraintChanged;

        // Constructor
        public FileWorkerConstraintsManagerImplementor(string correctionFileName)
        {
            CorrectionFileName_ = correctionFileName;
        }

        #region Import Propertys
        public ReadOnlyCollection<StringConstraint> Constraints
        {
            get
            {
                return Constraints_;
            }
        }
        public StringConstraint TightestConstraint
        {
            get
            {
                return TightestConstraint_;
            }
        }
        public StringConstraint TightestErrorConstraint
        {
            get
            {
                return TightestErrorConstraint_;
            }
        }
        public StringConstraint LoosestErrorConstraint
        {
            get
            {
                return LoosestErrorConstraint_;
            }
        }

        #endregion

        #region Import Methods
        public void Dispose()
        {
        }

        public ValidationResult Validate()
        {
            // IsRelevant_ stays false until the file name setting raises IsRelevantChanged. Until
            // then, and for a null or empty path, no result is produced.
            if (!IsRelevant_ || string.IsNullOrEmpty(FilenameSetting_.Value))
            {
                return null;
            }

            // The validator accepts relative paths and is configured in BuildConstraints with the
            // .spe extension and file-existence checking.
            IEnumerable<PathError> result = pathValidator_.ValidateFullPath(FilenameSetting_.Value);

            return (CreateValidationResult(result));
        }
        #endregion

        #region private method
        private ValidationResult CreateValidationResult(IEnumerable<PathError> result)
        {
            // No path errors means no result. Otherwise all errors collapse into one failed result
            // that names the file name setting but carries no constraints and no related settings.
            // The individual PathError entries are not included.
            if (result == null || result.Count() == 0)
            {
                return null;
            }

            Setting sourceSetting = FilenameSetting_;

            List<Setting> emptyRelatedSettings = new List<Setting>();
            List<Setting> emptyKeyRelatedSettings = new List<Setting>();
            Constraint errorConstraint = null;
            Constraint warningConstraint = null;

            ValidationResult vr = new ValidationResult(false, sourceSetting, errorConstraint, warningConstraint,
                                    new ReadOnlyCollection<Setting>(emptyRelatedSettings),
                                    new ReadOnlyCollection<Setting>(emptyKeyRelatedSettings));
            return vr;
        }
        public void InitializeValues(Dictionary<string, Setting> DPSettings, RouteDataFormat inputFormat)
        {
            if (sourceRegions_ != null)
            {
                throw new InvalidOperationException("FileWorkerConstraintManagerImplementor");
            }

            Setting setting;
            // Either lookup may miss. A missing regions key leaves sourceRegions_ null, and a
            // missing file name key leaves FilenameSetting_ unset and unsubscribed. Constraints
            // are built in both cases.
            if (DPSettings.TryGetValue("Camera.ReadoutControl.RegionsOfInterest.Result", out setting))
            {
                sourceRegions_ = setting as RegionsOfInterestSetting;
            }

            if (DPSettings.TryGetValue(CorrectionFileName_, out setting))
            {
                FilenameSetting_ = setting as StringSetting;
                FilenameSetting_.TypedValueChangedForDependence += FileNameTypedValueChangedForDependence;
                FilenameSetting_.IsRelevantChanged += FileNameIsRelevantChanged;
            }

            BuildConstraints();
        }

        /// <summary>
        /// Relevance is cached so that Validate can test it without reading the setting.
        /// </summary>
        void FileNameIsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            IsRelevant_ = e.Value;
            RaiseDependentConstraintChange();
        }

        void FileNameTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<string> e)
        {
            RaiseDependentConstraintChange();
        }

        private void RaiseDependentConstraintChange()
        {
            // Copies the delegate to a local before the null check, so a handler removed on
            // another thread cannot cause a call through null.
            EventHandler<PropertyChangedEventArgs<StringConstraint>> eventHandler = DependentConstraintChanged;
            if (eventHandler != null)
            {
                var args = new PropertyChangedEventArgs<StringConstraint>(TightestErrorConstraint_);
                eventHandler(this, args);
            }
        }

        private void BuildConstraints()
        {
            // Called once per InitializeValues. This validator is also handed to the string
            // constraint, so the constraint and Validate share the same path rules.
            pathValidator_ = new PathValidator(PathValidationRules.AllowRelativePath, ".spe",
                                                       checkFileExistImplicility: true);

            StringConstraintImplementor looserConstraint = new StringConstraintImplementor(true,
                                                                                        PathValidator.InvalidVisibleCharacters,
                                                                                        pathValidator_,
                                                                                        false,
                                                                                        true);
            LoosestErrorConstraint_ = new StringConstraint(ConstraintScope.Independent, ConstraintSeverity.Error, looserConstraint);
            ListOfConstraints_.Add(LoosestErrorConstraint_);

            // With only one constraint, the tightest, tightest-error and loosest-error constraints
            // are all the same object.
            TightestConstraint_ = LoosestErrorConstraint;
            TightestErrorConstraint_ = LoosestErrorConstraint;
            Constraints_ = new ReadOnlyCollection<StringConstraint>(ListOfConstraints_);
        }
        #endregion
    }
}
