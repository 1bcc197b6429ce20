using System;

using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Constraint on a region of interest collection.  Currently every value is accepted.
    /// </summary>
    public class RegionOfInterestConstraint : Constraint<RegionOfInterestCollection>
    {
        # region Construction

        /// <see cref="Constraint{T}"/>
        internal RegionOfInterestConstraint(ConstraintScope scope, ConstraintSeverity severity)
               : base(scope, severity)
        {
        }

        # endregion Construction

        # region Methods

        /// <see cref="Constraint{T}"/>
        protected override Boolean IsValidTypedCore(RegionOfInterestCollection value)
        {
            //Right now, no constraints are needed.
            return true;
        }

        # endregion Methods
    }
}
