using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Supplies one fixed range constraint for a numeric setting; all the convenience constraints
    /// are separate copies with the same limits, set once at construction.
    /// </summary>
    public class GenericRangeConstraintsManagerImplementor<T>:IConstraintManagerImplementor<RangeConstraint<T>,T>
    {
        /// <summary>
        /// Field that specifies whether the object has been disposed.
        /// </summary>
        private bool disposed_ = false;

        /// <summary>
        /// Characteristics of the underlying domain
        /// </summary>
        private readonly bool emptySet_;
        private readonly ReadOnlyCollection<T> excludedValues_;
        private readonly ReadOnlyCollection<T> outlyingValues_;
        private readonly T increment_;
        private readonly T maximum_;
        private readonly T minimum_;

        /// <summary>
        /// Occurs when when a constraint changes that is dependent on other constraints.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<RangeConstraint<T>>> DependentConstraintChanged;

        /// <summary>
        /// Initializes an instance of this class.
        /// </summary>    
        public GenericRangeConstraintsManagerImplementor(T min, T max, T inc,  bool emptySet, ReadOnlyCollection<T> excludedValues, ReadOnlyCollection<T> outlyingValues)
        {
            // The limits are copied once and never change, so every constraint reported later has
            // the same range.
            minimum_ = min; maximum_ = max; increment_ = inc;
            emptySet_=emptySet; excludedValues_= excludedValues; outlyingValues_=outlyingValues;

            // Create the Constraints
            ConstraintScope scope = ConstraintScope.Independent;
            ConstraintSeverity severity = ConstraintSeverity.Error;
            // The constraint is independent of other settings and a breach counts as an error.
            rangeConstraint_ = new RangeConstraint<T>(scope, severity, minimum_, maximum_, increment_, emptySet_, excludedValues_, outlyingValues_);

            // Create the convenience Constraints for the clients from the list of Constraints
            CreateConstraint();
        }

        RangeConstraint<T> rangeConstraint_;

        // Create the convenience Constraints for the clients
        private void CreateConstraint()
        {
            // Create the list of Constraints
            var constraintsLlist = new List<RangeConstraint<T>>();
            constraintsLlist.Add(rangeConstraint_);
            // The list always holds exactly this one constraint.
            _constraints = new ReadOnlyCollection<RangeConstraint<T>>(constraintsLlist);

            // Create the convenience Constraints
            _tightestConstraint = new RangeConstraint<T>(ConstraintScope.Independent, ConstraintSeverity.Error, this.minimum_, this.maximum_, this.increment_, this.emptySet_, this.excludedValues_, this.outlyingValues_);
            _tightestErrorConstraint = new RangeConstraint<T>(ConstraintScope.Independent, ConstraintSeverity.Error, this.minimum_, this.maximum_, this.increment_, this.emptySet_, this.excludedValues_, this.outlyingValues_);
            _loosestErrorConstraint = new RangeConstraint<T>(ConstraintScope.Independent, ConstraintSeverity.Error, this.minimum_, this.maximum_, this.increment_, this.emptySet_, this.excludedValues_, this.outlyingValues_);
        }

        /// <summary>
        /// Private implementation of convenience Constraints
        /// </summary>
        private ReadOnlyCollection<RangeConstraint<T>> _constraints;
        /// <summary>
        /// Returns the list of current constraints.
        /// </summary>
        public ReadOnlyCollection<RangeConstraint<T>> Constraints { get { return _constraints; } }

        /// <summary>
        /// Private implementation of convenience Constraints
        /// </summary>
        private RangeConstraint<T> _tightestConstraint;
        /// <summary>
        /// A single, concrete Constraint that is no less constrained than the resultant set of all current Constraints..
        /// </summary>
        public RangeConstraint<T> TightestConstraint { get { return _tightestConstraint; } }

        /// <summary>
        /// Private implementation of convenience Constraints
        /// </summary>
        private RangeConstraint<T> _tightestErrorConstraint;
        /// <summary>
        /// A single, concrete Constraint that is no less constrained than the resultant set of all current Constraints with ConstraintSeverity.Error.
        /// </summary>
        public RangeConstraint<T> TightestErrorConstraint { get { return _tightestErrorConstraint; } }

        /// <summary>
        /// Private implementation of convenience Constraints
        /// </summary>
        private RangeConstraint<T> _loosestErrorConstraint;
        /// <summary>
        /// A single, concrete Constraint that is no more constrained than the resultant set of all current Constraints with ConstraintSeverity.Error.
        /// </summary>
        public RangeConstraint<T> LoosestErrorConstraint { get { return _loosestErrorConstraint; } }

        //+++++++++++++++++++ Dispose ++++++++++++++++++//

          /// <summary>
        /// Call Dispose() when this object is no longer needed.
        /// The object is immediately destined for garbage collection.
        /// (Note: This class has no finalizer because it has no unmanaged resources.)
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing after the first, because the flag is set once the object
            // is closed.
            if (!this.disposed_)
                this.Close();

            // Note that Dispose has been called.
            this.disposed_ = true;
        }

        /// <summary>
        /// Releases the resources held by this object.
        /// It  must not be called directly outside of the Dispose method.
        /// </summary>
        void Close()
        {
        }
    

    }
}
