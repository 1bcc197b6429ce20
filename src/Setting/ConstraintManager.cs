/*
 * Defines constraint managers that expose a setting's constraints, plus its tightest,
 * tightest-error and loosest-error constraint, through abstract Core methods that subclasses fill
 * in. Each change event is guarded by a lock. A ListenersPresent hook tells subclasses when the
 * first handler is added and when the handler list becomes empty. The generic manager supplies the
 * untyped Core methods from its typed ones, and raising a typed change also raises the untyped
 * event with the same constraint value.
 */
using System;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public abstract class ConstraintManager
    {
        /// <summary>
        /// Fixed at construction; the public parameterless constructor leaves it false.
        /// </summary>
        private bool canFailDependentErrorValue_;
        private readonly Object locker_ = new Object();
        /// <summary>
        /// Backing delegate for DependentConstraintChanged; null means no handlers, which the
        /// accessors use to detect the first and last subscriber.
        /// </summary>
        private EventHandler<PropertyChangedEventArgs<Constraint>> dependentConstraintChanged_;
        
        public ConstraintManager()
        {
        }

        internal ConstraintManager(bool canFailDependentErrorValue)
        {
            canFailDependentErrorValue_ = canFailDependentErrorValue;
        }

        public ReadOnlyCollection<Constraint> ConstraintCollection
        {
            get
            {
                return GetConstraintsCore();
            }
        }

        public Constraint TightestConstraint
        {
            get
            {
                return GetTightestConstraintCore();
            }
        }

        public Constraint TightestErrorConstraint
        {
            get
            {
                return GetTightestErrorConstraintCore();
            }
        }

        public Constraint LoosestErrorConstraint
        {
            get
            {
                return GetLoosestErrorConstraintCore();
            }
        }

        public bool CanFailDependentError
        {
            get
            {
                return canFailDependentErrorValue_;
            }
        }
        protected abstract ReadOnlyCollection<Constraint> GetConstraintsCore();

        protected abstract Constraint GetTightestConstraintCore();

        protected abstract Constraint GetTightestErrorConstraintCore();

        protected abstract Constraint GetLoosestErrorConstraintCore();

        /// <summary>
        /// Copies the delegate to a local so that a handler removed on another thread between the
        /// null check and the call cannot cause a null invocation.
        /// </summary>
        protected void FireConstraintChanged(PropertyChangedEventArgs<Constraint> e)
        {
            EventHandler<PropertyChangedEventArgs<Constraint>> handler = dependentConstraintChanged_;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #region ConstraintChanged
        public event EventHandler<PropertyChangedEventArgs<Constraint>> DependentConstraintChanged
        {
            add
            {
                // The hook runs with true before the first handler is stored and with false after
                // the last one is removed. Both steps happen under locker_, so concurrent add and
                // remove calls cannot both see an empty list.
                lock (locker_)
                {
                    if (dependentConstraintChanged_ == null)
                    {
                        ConstraintChangedListenersPresent(true);
                    }
                    dependentConstraintChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    dependentConstraintChanged_ -= value;
                    if (dependentConstraintChanged_ == null)
                    {
                        ConstraintChangedListenersPresent(false);
                    }
                }
            }
        }

        protected abstract void ConstraintChangedListenersPresent(bool present);
        #endregion 

    }

    /// <summary>
    /// Typed layer: derived classes implement the Typed Core methods, and the sealed overrides
    /// route the untyped base accessors through them.
    /// </summary>
    public abstract class ConstraintManager<T> : ConstraintManager
    {
        /// <summary>
        /// A separate lock from the base class's; it guards only the typed event.
        /// </summary>
        private readonly Object locker_ = new Object();
        
        private event EventHandler<PropertyChangedEventArgs<Constraint<T>>> dependentTypedConstraintChanged_;
        
        internal ConstraintManager(bool canFailDependentErrorValue)
            : base(canFailDependentErrorValue)
        {
        }

        public ReadOnlyCollection<Constraint<T>> Constraints
        {
            get
            {
                return TypedConstraintsCore();
            }
        }

        protected sealed override ReadOnlyCollection<Constraint> GetConstraintsCore()
        {
            // Builds a new list on each call, so callers get a snapshot that later changes to the
            // typed collection do not alter.
            return new ReadOnlyCollection<Constraint>(new System.Collections.Generic.List<Constraint>(TypeConverter.ConvertCollection<Constraint<T>, Constraint>(Constraints)));
        }

        /// <summary>
        /// Hides the base property of the same name; a caller holding the untyped base type still
        /// reaches this value through GetTightestConstraintCore.
        /// </summary>
        public Constraint<T> TightestConstraint
        {
            get
            {
                return TypedTightestConstraintCore();
            }
        }

        protected sealed override Constraint GetTightestConstraintCore()
        {
            return TightestConstraint;
        }

        public Constraint<T> TightestErrorConstraint
        {
            get
            {
                return TypedTightestErrorConstraintCore();
            }
        }

        protected sealed override Constraint GetTightestErrorConstraintCore()
        {
            return TightestErrorConstraint;
        }

        public Constraint<T> LoosestErrorConstraint
        {
            get
            {
                return TypedLoosestErrorConstraintCore();
            }
        }
        protected sealed override Constraint GetLoosestErrorConstraintCore()
        {
            return LoosestErrorConstraint;
        }

        protected abstract ReadOnlyCollection<Constraint<T>> TypedConstraintsCore();

        protected abstract Constraint<T> TypedTightestConstraintCore();

        protected abstract Constraint<T> TypedTightestErrorConstraintCore();

        protected abstract Constraint<T> TypedLoosestErrorConstraintCore();

        /// <summary>
        /// Raises the typed event first, then the untyped base event with the same constraint, so
        /// subscribers of either kind are notified.
        /// </summary>
        protected void FireConstraintChanged(PropertyChangedEventArgs<Constraint<T>> e)
        {
            EventHandler<PropertyChangedEventArgs<Constraint<T>>> handler = dependentTypedConstraintChanged_;
            if (handler != null)
            {
                handler(this, e);
            }
            FireConstraintChanged(new PropertyChangedEventArgs<Constraint>(e.Value));
        }

        #region DependentConstraintChanged
        public event EventHandler<PropertyChangedEventArgs<Constraint<T>>> DependentTypedConstraintChanged
        {
            add
            {
                lock (locker_)
                {
                    // Same first-and-last subscriber signalling as the base event, reported
                    // through TypedConstraintChangedListenersPresent and guarded by this class's
                    // own lock.
                    if (dependentTypedConstraintChanged_ == null)
                    {
                        TypedConstraintChangedListenersPresent(true);
                    }
                    dependentTypedConstraintChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    dependentTypedConstraintChanged_ -= value;
                    if (dependentTypedConstraintChanged_ == null)
                    {
                        TypedConstraintChangedListenersPresent(false);
                    }
                }
            }
        }

        protected abstract void TypedConstraintChangedListenersPresent(bool present);
        #endregion

    }
}
