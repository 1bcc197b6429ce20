/*
 * A constraint that accepts a value only if it appears in a fixed collection of valid values and
 * the extra overridable check also passes.
 */
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public class CollectionConstraint<T> : Constraint<T>
    {
        protected ReadOnlyCollection<T> values_;

        internal CollectionConstraint(ConstraintScope scope, ConstraintSeverity severity, ReadOnlyCollection<T> values)
            : base(scope, severity)
        {
            values_ = values;
        }

        public ReadOnlyCollection<T> ValidValues { get { return values_; } }

        /// <summary>
        /// Because this method is sealed, the membership test runs first. Subclasses add rules
        /// through OnIsValidTypedCore, which accepts by default.
        /// </summary>
        protected override sealed bool IsValidTypedCore(T value)
        {
            if (!values_.Contains(value))
                return false;
            return OnIsValidTypedCore(value);
        }

        protected virtual bool OnIsValidTypedCore(T value)
        {
            return true;
        }
    }
}
