/*
 * Typed layer over Constraint that turns untyped validation into a cast followed by the typed
 * check.
 */
namespace TorleTo.DataProcessing.Setting
{
    public abstract class Constraint<T> : Constraint
    {
        protected abstract bool IsValidTypedCore(T value);

        public Constraint(ConstraintScope constraintScope, ConstraintSeverity constraintSeverity)
            : base(constraintScope, constraintSeverity)
        {
        }

        public bool IsValid(T value)
        {
            return IsValidTypedCore(value);
        }

        /// <summary>
        /// Sealed so every untyped call goes through the same cast. A value of the wrong type
        /// throws InvalidCastException, and null throws when T is a value type.
        /// </summary>
        protected sealed override bool IsValidCore(object value)
        {
            return IsValid((T)value);
        }
    }
}
