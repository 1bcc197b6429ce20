using System;
using System.Linq;
using TorleTo.SupportServices.Utilities;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Class for storing dynamic constraints that are implemented by range and increment conditions
    /// for any (value) type scratch.
    /// </summary>
    public class RangeConstraint<T> : Constraint<T> 
    {
        private T minimum_;                                 // minimum valid value of any valid range
        private T maximum_;                                 // maximum valid value of any valid range
        private T increment_;                               // increment of valid range
        private bool emptySet_;                             // empty set flag

        private ReadOnlyCollection<T> ExcludedValues_;      // an optional set of scratch that are specifically excluded as valid
        private ReadOnlyCollection<T> OutlyingValues_;      // an optional set of scratch that are outside of the range tests as valid
        
        /// <summary>
        /// Default constructor - creates constraint objects based on a typed minimum and maximum and an increment that determines
        /// all permissible intermediary range values. 
        /// </summary>
        internal RangeConstraint(ConstraintScope scope, ConstraintSeverity severity, T minimum, T maximum, T increment, bool emptySet, ReadOnlyCollection<T> ExcludedValues, ReadOnlyCollection<T> OutlyingValues)
            :base(scope, severity)
        {
            this.minimum_ = minimum;
            this.maximum_ = maximum;
            this.increment_ = increment;
            this.emptySet_ = emptySet;
            this.ExcludedValues_ = ExcludedValues;
            this.OutlyingValues_ = OutlyingValues;
        } 

        public T Minimum
        {
            get {return this.minimum_;}
        }

        public T Maximum
        {
            get { return this.maximum_; }
        }

        public T Increment
        {
            get { return this.increment_; }
        }

        public bool EmptySet
        {
            get { return this.emptySet_; }
        }

        public ReadOnlyCollection<T> ExcludedValues
        {
            get { return this.ExcludedValues_; }
        }

        public ReadOnlyCollection<T> OutlyingValues
        {
            get { return this.OutlyingValues_; }
        }

        /// <summary>
        /// The numeric type is chosen from the runtime type of the increment. If it is not int,
        /// Int64 or double, isInRange stays false and only OutlyingValues can accept the value.
        /// </summary>
        protected override bool IsValidTypedCore(T value)
        {
            bool isInRange = false;
            
            // first we verify the typed value is in range and on an increment.
            
            if (this.increment_.GetType().Equals(typeof(int)))
            {
                // Convert.ChangeType throws if the value cannot be converted, or overflows the int
                // range.
                isInRange =this.IsInRange((int)Convert.ChangeType(value, typeof(int)));

            }
            else if (this.increment_.GetType().Equals(typeof(Int64)))
            {
                isInRange = this.IsInRange((Int64)Convert.ChangeType(value, typeof(Int64)));

            }
            else if (this.increment_.GetType().Equals(typeof(double)))
            {
                isInRange = this.IsInRange((double)Convert.ChangeType(value, typeof(double)));
            }

            // once we have constructed our range membership we test for exclusion and inclusion on top of range.

            return (isInRange && !(this.ExcludedValues_.Contains(value))) || this.OutlyingValues_.Contains(value);          
        }

        internal bool IsInRange(int value)
        {
            int min = (int)Convert.ChangeType(this.minimum_, typeof(int));
            int max = (int)Convert.ChangeType(this.maximum_, typeof(int));
            int increment = (int)Convert.ChangeType(this.increment_, typeof(int));

            return Numerics.IsInRange(value, min, max, increment);
        }


        internal bool IsInRange(double value)
        {
            double min = (double)Convert.ChangeType(this.minimum_, typeof(double));
            double max = (double)Convert.ChangeType(this.maximum_, typeof(double));
            double increment = (double)Convert.ChangeType(this.increment_, typeof(double));
            
            return Numerics.IsInRange(value, min, max, increment);
        }

        internal bool IsInRange(Int64 value)
        {
            Int64 min = (Int64)Convert.ChangeType(this.minimum_, typeof(Int64));
            Int64 max = (Int64)Convert.ChangeType(this.maximum_, typeof(Int64));
            Int64 increment = (Int64)Convert.ChangeType(this.increment_, typeof(Int64));

            return Numerics.IsInRange(value, min, max, increment);
        }                           
    }
}
