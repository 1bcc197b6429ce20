/*
 * String constraint whose flags and validity check all come from a StringConstraintImplementor
 * given at construction. Validation reaches it through the typed IsValid path of Constraint<T>.
 */
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public class StringConstraint : Constraint<string>, IStringConstraintImplementor
    {
        protected StringConstraintImplementor implementor_;

        /// <summary>
        /// Internal, so only this assembly can create one. The implementor is stored as given, and
        /// every property reads it, so it must not be null.
        /// </summary>
        internal StringConstraint(ConstraintScope scope, ConstraintSeverity severity, StringConstraintImplementor implementor)
            : base(scope, severity)
        {
            implementor_ = implementor;
        }

        public bool CanBeEmpty
        {
            get { return implementor_.CanBeEmpty; }
        }

        public ReadOnlyCollection<char> InvalidCharacters
        {
            get { return implementor_.InvalidCharacters; }
        }

        public bool IsCaseSensitive
        {
            get { return implementor_.IsCaseSensitive; }
        }

        /// <summary>
        /// Delegates entirely, so empty-string, invalid-character and case rules are whatever the
        /// implementor applies.
        /// </summary>
        protected override bool IsValidTypedCore(string value)
        {
            return implementor_.IsValid(value);
        }
    }
}
