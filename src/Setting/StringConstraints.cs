/*
 * Constraint wrappers that bind scope and severity to path implementors. PathConstraint casts its
 * implementor_ to PathConstraintImplementor to read the flags and to validate.
 * DataProcessInputFileConstraint keeps a typed reference to its delegate-based implementor, seals
 * validation to it and exposes ValidateInputFile.
 */
namespace TorleTo.DataProcessing.Setting
{
    using TorleTo.DataStorage;
    using TorleTo.SensingDevices;
    using TorleTo.SupportServices.Validation;

    public class PathConstraint : StringConstraint
    {
        internal PathConstraint(ConstraintScope scope, ConstraintSeverity severity, PathConstraintImplementor implementor) : base(scope, severity, implementor)
        {
        }

        /// <summary>
        /// These casts rely on the implementor given to the constructor, which is always a
        /// PathConstraintImplementor.
        /// </summary>
        public bool IsFullPath { get { return ((PathConstraintImplementor)implementor_).IsFullPath; } }
        public bool IsDirectory { get { return ((PathConstraintImplementor)implementor_).IsDirectory; } }
        public bool IsFileName { get { return ((PathConstraintImplementor)implementor_).IsFileName; } }
        public PathValidator PathValidator { get { return ((PathConstraintImplementor)implementor_).PathValidator; } }

        protected override bool IsValidTypedCore(string value)
        {
            // IsValid is virtual, so a derived implementor's override is the one that runs here.
            return ((PathConstraintImplementor)implementor_).IsValid(value);
        }
    }

    public class DataProcessInputFileConstraint : PathConstraint
    {
        private DataProcessInputFileConstraintImplementor dataProcessInputFileConstraintImplementor_;

        internal DataProcessInputFileConstraint(ConstraintScope scope, ConstraintSeverity severity, DataProcessInputFileConstraintImplementor dataProcessInputFileConstraintImplementor) : base(scope, severity, dataProcessInputFileConstraintImplementor)
        {
            // Keeping a typed reference lets ValidateInputFile and IsValidTypedCore call the
            // delegate-based implementor without casting.
            this.dataProcessInputFileConstraintImplementor_ = dataProcessInputFileConstraintImplementor;
        }

        public DataProcessValidationFailure ValidateInputFile(string fullPath)
        {
            return this.dataProcessInputFileConstraintImplementor_.ValidateInputFile(fullPath);
        }

        /// <summary>
        /// Sealed, so subclasses cannot replace the delegate-based check with another rule.
        /// </summary>
        protected sealed override bool IsValidTypedCore(string value)
        {
            return this.dataProcessInputFileConstraintImplementor_.IsValid(value);
        }
    }
}
