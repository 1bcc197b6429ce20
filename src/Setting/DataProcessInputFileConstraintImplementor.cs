/*
 * A path constraint whose validity is decided by a supplied delegate that returns a
 * DataProcessValidationFailure. A null result means the value is valid. Otherwise
 * dependentWarning_ decides whether warnings or errors make the value invalid. ValidateInputFile
 * hands the full failure object to callers.
 */
namespace TorleTo.DataProcessing.Setting
{
    using System;
    using System.Collections.ObjectModel;

    using TorleTo.SupportServices.Validation;

    public sealed class DataProcessInputFileConstraintImplementor : PathConstraintImplementor, IDataProcessInputFileConstraintImplementor
    {
        private Func<string, DataProcessValidationFailure> validator_;

        private bool dependentWarning_;

        public DataProcessInputFileConstraintImplementor(ReadOnlyCollection<char> invalidCharacters, PathValidator pathValidator,
            Func<string, DataProcessValidationFailure> validator, bool canBeEmpty, bool dependentWarning)
            : base(canBeEmpty, invalidCharacters, pathValidator)
        {
            validator_ = validator;
            dependentWarning_ = dependentWarning;
        }

        public DataProcessValidationFailure ValidateInputFile(string fullPath)
        {
            return this.validator_(fullPath);
        }

        public override bool IsValid(string value)
        {
            if (value == null)
            {
                // Null throws even when CanBeEmpty is set; only the empty string counts as an
                // allowed empty value.
                throw new ArgumentNullException("StringConstraintImplementor:IsValid");
            }

            if (CanBeEmpty && value == string.Empty)
            {
                return true;
            }

            var result = this.validator_(value);

            if (result == null)
            {
                return true;
            }

            var errors = result.Errors;
            var warnings = result.Warnings;

            // When dependentWarning_ is true only warnings count and errors are ignored. For
            // example, 0 errors and 2 warnings is valid when it is false and invalid when it is
            // true.
            var isValid = dependentWarning_ ? warnings.Count == 0 : errors.Count == 0;

            return isValid;
        }
    }
}
