/*
 * Adapts an IConstraintManagerImplementor<C, T> to the ConstraintManager<T> base: the typed
 * getters return C values from the implementor, and the base's Core overrides return the same
 * objects as Constraint<T>. Three listener sources share one subscription to the implementor's
 * DependentConstraintChanged: the ConstraintChanged event and the base's two notifications that
 * listeners are present. The subscription is added when the first source appears and removed when
 * the last one goes, and OnConstraintChanged passes each change to both the typed event and the
 * base's FireConstraintChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public class ConstraintManager<C, T> : ConstraintManager<T>
        where C : Constraint<T>
    {
        /// <summary>
        /// Record whether the base currently has untyped or typed constraint-changed listeners;
        /// each path checks the others before it touches the implementor subscription.
        /// </summary>
        private bool dependentConstraintBaseClassListening_;
        private bool dependentTypedConstraintBaseClassListening_;

        private IConstraintManagerImplementor<C, T> implementor_;

        private object locker_ = new object();

        internal ConstraintManager(
            IConstraintManagerImplementor<C, T> implementor,
            bool canFailDependentErrorValue)
            : base(canFailDependentErrorValue)
        {
            implementor_ = implementor;
        }

        /// <summary>
        /// Only acts while neither the typed event nor the other base path holds the implementor
        /// subscription; the flag always records whether this path listens.
        /// </summary>
        protected sealed override void ConstraintChangedListenersPresent(bool present)
        {
            if (ConstraintDependentTypedConstraintChanged == null
                && !dependentTypedConstraintBaseClassListening_)
            {
                if (present)
                {
                    implementor_.DependentConstraintChanged += OnConstraintChanged;
                }
                else if (!present)
                {
                    implementor_.DependentConstraintChanged -= OnConstraintChanged;
                }
            }
            dependentConstraintBaseClassListening_ = present;
        }

        /// <summary>
        /// Mirrors ConstraintChangedListenersPresent for the typed base listeners: the implementor
        /// subscription changes only when no ConstraintChanged handler and no untyped base listener
        /// already depend on it.
        /// </summary>
        protected sealed override void TypedConstraintChangedListenersPresent(bool present)
        {
            if (ConstraintDependentTypedConstraintChanged == null
                && !dependentConstraintBaseClassListening_)
            {
                if (present)
                {
                    implementor_.DependentConstraintChanged += OnConstraintChanged;
                }
                else if (!present)
                {
                    implementor_.DependentConstraintChanged -= OnConstraintChanged;
                }
            }
            dependentTypedConstraintBaseClassListening_ = present;
        }

        public ReadOnlyCollection<C> ConstraintCollection
        {
            get
            {
                return implementor_.Constraints;
            }
        }

        /// <summary>
        /// Copies the implementor's constraints into a new list, so the returned collection does
        /// not follow later changes to the implementor's collection.
        /// </summary>
        protected sealed override ReadOnlyCollection<Constraint<T>> TypedConstraintsCore()
        {
            return new ReadOnlyCollection<Constraint<T>>(
                new List<Constraint<T>>(
                    TypeConverter.ConvertCollection<C, Constraint<T>>(ConstraintCollection)));
        }

        public C TightestConstraint
        {
            get
            {
                return implementor_.TightestConstraint;
            }
        }

        /// <summary>
        /// The cast always succeeds because C derives from Constraint&lt;T&gt;; a null constraint
        /// passes through as null.
        /// </summary>
        protected sealed override Constraint<T> TypedTightestConstraintCore()
        {
            return (Constraint<T>)TightestConstraint;
        }

        public C TightestErrorConstraint
        {
            get
            {
                return implementor_.TightestErrorConstraint;
            }
        }

        protected sealed override Constraint<T> TypedTightestErrorConstraintCore()
        {
            return (Constraint<T>)TightestErrorConstraint;
        }

        public C LoosestErrorConstraint
        {
            get
            {
                return implementor_.LoosestErrorConstraint;
            }
        }

        protected sealed override Constraint<T> TypedLoosestErrorConstraintCore()
        {
            return (Constraint<T>)LoosestErrorConstraint;
        }

        /// <summary>
        /// add subscribes to the implementor before the first handler is stored, and remove
        /// unsubscribes after the last handler goes, both only when neither base flag is set;
        /// locker_ serialises these two accessors.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<C>> ConstraintChanged
        {
            add
            {
                lock (locker_)
                {
                    if (ConstraintDependentTypedConstraintChanged == null
                        && !dependentConstraintBaseClassListening_
                        && !dependentTypedConstraintBaseClassListening_)
                    {
                        implementor_.DependentConstraintChanged += OnConstraintChanged;
                    }

                    ConstraintDependentTypedConstraintChanged += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    ConstraintDependentTypedConstraintChanged -= value;

                    if (ConstraintDependentTypedConstraintChanged == null
                        && !dependentConstraintBaseClassListening_
                        && !dependentTypedConstraintBaseClassListening_)
                    {
                        implementor_.DependentConstraintChanged -= OnConstraintChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Handlers of ConstraintChanged; null means the event has no subscribers, which the
        /// subscription checks rely on.
        /// </summary>
        private EventHandler<PropertyChangedEventArgs<C>> ConstraintDependentTypedConstraintChanged;

        /// <summary>
        /// Runs for every implementor change: ConstraintChanged subscribers receive the original
        /// args with this manager as sender, then the base event is fired with the value wrapped as
        /// Constraint&lt;T&gt;.
        /// </summary>
        private void OnConstraintChanged(object sender, PropertyChangedEventArgs<C> e)
        {
            EventHandler<PropertyChangedEventArgs<C>> handler = ConstraintDependentTypedConstraintChanged;

            if (handler != null)
            {
                handler(this, e);
            }

            FireConstraintChanged(
                new PropertyChangedEventArgs<Constraint<T>>(e.Value));
        }

        /// <summary>
        /// Disposing the manager disposes the implementor.
        /// </summary>
        public void Dispose()
        {
            implementor_.Dispose();
        }

        /// <summary>
        /// Returns null when the implementor does not implement IFileValidatorImplementor.
        /// </summary>
        public ValidationResult Validate()
        {
            var ifvi = implementor_ as IFileValidatorImplementor;
            return ifvi != null ? ifvi.Validate() : null;
        }
    }
}
