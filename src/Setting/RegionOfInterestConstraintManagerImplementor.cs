/*
 * Holds a fixed set of three region-of-interest constraints, all with dependent scope, and exposes
 * each one by role as well as through a read-only list. Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    public class RegionOfInterestConstraintManagerImplementor
        : IConstraintManagerImplementor<RegionOfInterestConstraint, RegionOfInterestCollection>
    {
        #region IConstraintManager Members

        /// <summary>
        /// Null until BuildConstraints runs, because that method is its only setter; the same holds
        /// for the three role properties.
        /// </summary>
        public ReadOnlyCollection<RegionOfInterestConstraint> Constraints { get; private set; }
        public RegionOfInterestConstraint TightestConstraint { get { return tightestConstraint_; } }

        public RegionOfInterestConstraint TightestErrorConstraint { get { return tightestErrorConstraint_; } }

        public RegionOfInterestConstraint LoosestErrorConstraint { get { return loosestErrorConstraint_; } }

        public event EventHandler<PropertyChangedEventArgs<RegionOfInterestConstraint>> DependentConstraintChanged;
   
        #endregion

        private RegionOfInterestConstraint loosestErrorConstraint_;
        private RegionOfInterestConstraint tightestConstraint_;
        private RegionOfInterestConstraint tightestErrorConstraint_;

        /// <summary>
        /// Builds the constraints in this order: the loosest error constraint (Error), the tightest
        /// constraint (Warning) and the tightest error constraint (Error). Each call replaces all
        /// three instances.
        /// </summary>
        private void BuildConstraints()
        {
            List<RegionOfInterestConstraint> contraints = new List<RegionOfInterestConstraint>();
            loosestErrorConstraint_ = new RegionOfInterestConstraint(ConstraintScope.Dependent,
                                                                     ConstraintSeverity.Error);
            contraints.Add(loosestErrorConstraint_);

            tightestConstraint_ = new RegionOfInterestConstraint(ConstraintScope.Dependent, ConstraintSeverity.Warning);
            contraints.Add(tightestConstraint_);

            tightestErrorConstraint_ = new RegionOfInterestConstraint(ConstraintScope.Dependent,
                                                                      ConstraintSeverity.Error);
            contraints.Add(tightestErrorConstraint_);
            Constraints = new ReadOnlyCollection<RegionOfInterestConstraint>(contraints);
        }

        /// <summary>
        /// must be declared to get rid of warning
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
        }

    }
}
