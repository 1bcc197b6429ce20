/*
 * A constraint that checks formula strings through a FormulaValidator, with scope and severity
 * fixed at construction. IsValid and ValidateFormula derive the same two flags and make the same
 * validator call. IsValid reduces the result to a bool, while ValidateFormula returns the failure
 * object itself.
 */
namespace TorleTo.DataProcessing.Setting
{
    using System.Collections.ObjectModel;
    using TorleTo.DataStorage;
    using TorleTo.SupportServices.Validation;

    public class FormulaStringConstraintImplementor : StringConstraintImplementor, IFormulaConstraintImplementor
    {
        private FormulaValidator formulaValidator_;

        public FormulaStringConstraintImplementor(bool canBeEmpty, ReadOnlyCollection<char> invalidCharacters, FormulaValidator formulaValidator,
            ConstraintScope scope, ConstraintSeverity severity)
            : base(canBeEmpty, invalidCharacters)
        {
            formulaValidator_ = formulaValidator;
            Scope = scope;
            Severity = severity;
        }

        public FrameDataFormat InputFormat
        {
            get
            {
                // The input format is exposed only for Dependent scope; every other scope gets
                // null.
                return Scope == ConstraintScope.Dependent ? this.formulaValidator_.InputFormat : null;
            }
        }

        public ConstraintScope Scope { get; private set; }

        public ConstraintSeverity Severity { get; private set; }

        public override bool IsValid(string value)
        {
            // With CanBeEmpty, both null and the empty string are accepted without calling the
            // validator.
            if (CanBeEmpty && string.IsNullOrEmpty(value))
            {
                return true;
            }

            // errorOnly is true for every severity except Warning.
            bool errorOnly = (Severity != ConstraintSeverity.Warning);
            // The flag is true for every scope except Independent, and it is passed to the
            // validator unchanged.
            bool isIndependent = (Scope != ConstraintScope.Independent);

            var result = this.formulaValidator_.Validate(value, errorOnly, isIndependent);
            
            // A warnings-only failure passes only when errorOnly is set. For example, Error
            // severity with a result holding only warnings returns true, while Warning severity
            // with the same result returns false.
            if (result == null || (result.DataProcessWarningsOnly == true && errorOnly == true))
            {
                return true;
            }

            return false;
        }

        public StringFormulaValidationFailure ValidateFormula(string formula)
        {
            bool errorOnly = (Severity != ConstraintSeverity.Warning);
            bool isIndependent = (Scope != ConstraintScope.Independent);

            return this.formulaValidator_.Validate(formula, errorOnly, isIndependent);
        }
    }
}
