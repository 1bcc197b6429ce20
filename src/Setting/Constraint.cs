/*
 * Abstract validation rule with a fixed scope and severity chosen at construction. Public IsValid
 * forwards to the subclass's IsValidCore.
 */
namespace TorleTo.DataProcessing.Setting
{
    public abstract class Constraint
    {
        private ConstraintScope constraintScope_;
        private ConstraintSeverity constraintSeverity_;

        /// <summary>
        /// Subclasses supply the actual check. IsValid adds nothing around it.
        /// </summary>
        protected abstract bool IsValidCore(object value);

        public Constraint(ConstraintScope constraintScope, ConstraintSeverity constraintSeverity)
        {
            constraintScope_ = constraintScope;
            constraintSeverity_ = constraintSeverity;
        }

        public ConstraintScope ConstraintScope
        {
            get { return constraintScope_; }
        }

        public ConstraintSeverity ConstraintSeverity
        {
            get { return constraintSeverity_; }
        }

        public bool IsValid(object value)
        {
            return IsValidCore(value);
        }
    }
}
