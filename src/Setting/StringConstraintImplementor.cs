/*
 * Holds string constraint options and validates a value as a directory, a full path or a file name
 * through the PathValidator. The mode is chosen by the first flag set, checked in the order
 * directory, full path, file name. With no flag set, IsValid throws ArgumentException, so
 * instances without a path mode depend on an overriding IsValid. Empty values are accepted before
 * any check only when CanBeEmpty is set.
 */
namespace TorleTo.DataProcessing.Setting
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System;
    using TorleTo.SupportServices.Validation;
    using System.Linq;

    public class StringConstraintImplementor : IStringConstraintImplementor
    {
        #region Protected attributes

        protected bool isFullPath_;

        protected bool isDirectory_;

        protected bool isFileName_;

        protected PathValidator pathValidator_;

        #endregion

        /// <summary>
        /// pathValidator defaults to null; if a path flag is set without a validator, IsValid
        /// throws NullReferenceException when it calls it.
        /// </summary>
        internal StringConstraintImplementor(bool canBeEmpty, ReadOnlyCollection<char> invalidCharacters, PathValidator pathValidator = null, bool isFullPath = false, bool isDirectory = false, bool isFileName = false, bool isCaseSensitive = false)
        {
            CanBeEmpty = canBeEmpty;
            pathValidator_ = pathValidator;
            InvalidCharacters = invalidCharacters;
            IsCaseSensitive = isCaseSensitive;
            this.isFullPath_ = isFullPath;
            this.isDirectory_ = isDirectory;
            this.isFileName_ = isFileName;
        }

        public bool CanBeEmpty { get; private set; }

        public ReadOnlyCollection<char> InvalidCharacters { get; private set; }

        public bool IsCaseSensitive { get; private set; }

        public virtual bool IsValid(string value)
        {
            // With CanBeEmpty false, null and empty values go on to the path validator like any
            // other value.
            if (CanBeEmpty && string.IsNullOrEmpty(value))
            {
                return true;
            }

            IEnumerable<PathError> errors = null;

            // The flags are checked in priority order, so with both isDirectory and isFileName
            // true only the directory rules apply.
            if (isDirectory_)
            {
                errors = pathValidator_.ValidateDirectory(value);
            }
            else if (isFullPath_)
            {
                errors = pathValidator_.ValidateFullPath(value);
            }
            else if (isFileName_)
            {
                errors = pathValidator_.ValidateFileName(value);
            }
            else
            {
                throw new ArgumentException("PathConstraintImplementor::IsValid - is malformed");
            }

            // Both a null result and an empty error sequence count as valid.
            return errors == null || errors.Count() == 0;
        }

        private bool ExclusiveOrTest(bool firstArg, bool secondArg, bool thirdArg)
        {
            if (firstArg && secondArg && thirdArg)
            {
                return false; // exclusive & equals false
            }

            return firstArg ^ secondArg ^ thirdArg;
        }
    }
}
