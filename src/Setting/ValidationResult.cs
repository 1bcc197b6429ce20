using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Provides information about the condition of an <see cref="IValidatableSetting">IValidatableSetting</see> object
    /// that has been found to be invalid while validating a <b>SettingCollection</b>.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="isValid"><see cref="IValidationInformation.IsValid">IsValid</see> property.</param>
        /// <param name="failedSetting"><b>IValidableSetting</b>, The value of the  <see cref="FailedSetting">FailedSetting</see> property</param>
        /// <param name="failedErrorConstraint"><b>Constraint</b>, The value of the  <see cref="FailedErrorConstraint">FailedErrorConstraint</see> property</param>
        /// <param name="failedWarningConstraint"><b>IValidableSetting</b>, The value of the  <see cref="FailedWarningConstraint">FailedWarningConstraint</see> property</param>
        /// <param name="constraintErrors"><b>IValidableSetting</b>, The value of the  <see cref="ConstraintErrors">ConstraintErrors</see> property</param>
        /// <param name="constraintWarnings"><b>IValidableSetting</b>, The value of the  <see cref="ConstraintWarnings">ConstraintWarnings</see> property</param>
        public ValidationResult(bool isValid,
            Setting failedSetting,
            Constraint failedErrorConstraint,
            Constraint failedWarningConstraint,
            ReadOnlyCollection<Setting> constraintErrors,
            ReadOnlyCollection<Setting> constraintWarnings)
        {
            // Values are stored as given; no argument is checked for null, so either list may be
            // null if the caller passes one.
            IsValid = isValid;
            FailedSetting = failedSetting;
            FailedErrorConstraint = failedErrorConstraint;
            FailedWarningConstraint = failedWarningConstraint;
            ConstraintErrors = constraintErrors;
            ConstraintWarnings = constraintWarnings;

        }
        
        /// <summary>
        /// Gets a value that indicates whether the <b>SettingCollection</b> has passed its validation process.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets the <see cref="IValidableSetting">IValidableSetting</see> that failed the validation process.
        /// </summary>
        public Setting FailedSetting { get; private set; }

        /// <summary>
        /// Gets the error <see cref="Constraint">Constraint</see> that the <see cref="IValidatableSetting">IValidableSetting</see>
        /// in the <b>SettingCollection</b> failed validation against.
        /// </summary>
        public Constraint FailedErrorConstraint { get; private set; }

        /// <summary>
        /// Gets the warning <see cref="Constraint">Constraint</see> that the <see cref="IValidatableSetting">IValidableSetting</see>
        /// in the <b>SettingCollection</b> failed validation against.
        /// </summary>
        public Constraint FailedWarningConstraint { get; private set; }

        /// <summary>
        /// Gets the <see cref="IValidatableSetting">IValidableSettings</see> that prevent reaching an error free condition for 
        /// the <b>SettingColection</b>.
        /// </summary>
        public ReadOnlyCollection<Setting> ConstraintErrors { get; private set; }

        /// <summary>
        /// Gets the <see cref="IValidatableSetting">IValidableSettings</see> that are out of their warning range.
        /// </summary>
        public ReadOnlyCollection<Setting> ConstraintWarnings { get; private set; }

        /// <summary>
        /// Builds a passing result for a single setting, with no failed constraints and empty error
        /// and warning lists.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Collections.Generic.List`1<TorleTo.DataProcessing.Setting.Setting>")]
        public static ValidationResult CreateValidationResult(Setting setting)
        {
            // One empty list backs both read-only wrappers; nothing here adds to it, so both
            // collections stay empty.
            List<Setting> setting_collection = new List<Setting>();
            // FailedSetting is filled even though IsValid is true, so callers cannot use a
            // non-null FailedSetting to mean failure.
            ValidationResult result = new ValidationResult(isValid: true,
                failedSetting: setting,
                failedErrorConstraint: null,
                failedWarningConstraint: null,
                constraintErrors: new ReadOnlyCollection<Setting>(setting_collection),
                constraintWarnings: new ReadOnlyCollection<Setting>(setting_collection));

            return result;
        }
    }
}
