/*
 * Exposes a read-only setting whose value, relevance, access and dynamics all come from an
 * implementor, with no constraint managers. It subscribes to the implementor's change events only
 * while something listens. For value changes that can be its own subscribers or the base class,
 * which signals through ValueChangedListenersPresent; for the other events it is its own
 * subscribers only. Each forwarded change goes to this object's subscribers with this setting as
 * sender, then to the matching base-class Fire method. Dispose drops its subscriptions and
 * disposes the implementor.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    public class ReadOnlySetting<T> : Setting<T>
    {
        private readonly Object locker_ = new Object();
        private readonly IReadOnlyImplementor<T> Implementor_;
        /// <summary>
        /// True while the base class wants value-change notifications, which keeps the implementor
        /// subscription even with no own subscribers.
        /// </summary>
        private bool objectBaseClassListening_ = false;

        internal ReadOnlySetting(String name, IReadOnlyImplementor<T> implementor)
            : base(name) 
        {
            Implementor_ = implementor;
        }

        /// <summary>
        /// Touches the implementor subscription only when there are no own subscribers, because
        /// otherwise the ValueChanged accessors already hold one.
        /// </summary>
        protected override sealed void ValueChangedListenersPresent(bool present)
        {
            if ((valueChanged_ == null) && present)
            {
                Implementor_.ValueChanged += OnValueChanged;
            }
            else if ((valueChanged_ == null) && !present)
            {
                Implementor_.ValueChanged -= OnValueChanged;
            }
            objectBaseClassListening_ = present;
        }

        public override sealed ConstraintManager GetConstraintManager()
        {
            return null;
        }

        internal override sealed ConstraintManager<T> GetTypeConstraintManager()
        {
            return null;
        }

        protected override sealed T GetTypedValueCore()
        {
            return Implementor_.Value;
        }

        protected override sealed bool GetIsRelevantCore()
        {
            return Implementor_.IsRelevant;
        }

        protected override sealed ValueAccess GetAccessCore()
        {
            return Implementor_.Access;
        }

        protected override sealed SettingDynamics GetSettingDynamicsCore()
        {
            return Implementor_.Dynamics;
        }

        internal override sealed ExperimentModels GetModelsCore()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Removes all three forwarders whether or not they were subscribed, then disposes the
        /// implementor.
        /// </summary>
        public override sealed void Dispose()
        {
            Implementor_.ValueChanged -= OnValueChanged;
            Implementor_.IsRelevantChanged -= OnIsRelevantChanged;
            Implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence;
            Implementor_.Dispose();
        }

        public event EventHandler<PropertyChangedEventArgs<T>> ValueChanged
        {
            add
            {
                lock (locker_)
                {
                    // The first own subscriber subscribes to the implementor unless the base class
                    // already did; removal below unsubscribes only when the last one leaves and
                    // the base class is not listening.
                    if ((null == valueChanged_) && (!objectBaseClassListening_))
                    {
                        Implementor_.ValueChanged += OnValueChanged;
                        
                    }
                    valueChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    valueChanged_ -= value;
                    if ((null == valueChanged_) && (!objectBaseClassListening_))
                    {
                        Implementor_.ValueChanged -= OnValueChanged;
                    }
                }
            }
        }

        private void OnValueChanged(Object sender, PropertyChangedEventArgs<T> e)
        {
            // Read once into a local so a concurrent removal cannot make it null between the check
            // and the call.
            EventHandler<PropertyChangedEventArgs<T>> work = valueChanged_;
            if (null != work)
            {
                work(this, e);
            }

            this.FireValueChanged(e);
        }

        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence
        {
            add
            {
                lock (locker_)
                {
                    // Subscribes to the implementor only for the first handler and unsubscribes
                    // after the last, so an unused setting holds no handler on the implementor.
                    if ((null == typedValueChangedForDependence_))
                    {
                        Implementor_.TypedValueChangedForDependence += OnTypedValueChangedForDependence;

                    }
                    typedValueChangedForDependence_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    typedValueChangedForDependence_ -= value;
                    if ((null == typedValueChangedForDependence_))
                    {
                        Implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence;
                    }
                }
            }
        }

        private void OnTypedValueChangedForDependence(Object sender, PropertyChangedEventArgs<T> e)
        {
            EventHandler<PropertyChangedEventArgs<T>> work = typedValueChangedForDependence_;
            if (null != work)
            {
                work(this, e);
            }

            this.FireTypedValueChangedForDependence(e);
        }

        private EventHandler<PropertyChangedEventArgs<T>> valueChanged_;
        private EventHandler<PropertyChangedEventArgs<T>> typedValueChangedForDependence_ = null;
        private EventHandler<PropertyChangedEventArgs<bool>> isRelevantChanged_ = null;

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged
        {
            add
            {
                lock (locker_)
                {
                    // Same first-in, last-out subscription to the implementor as for
                    // TypedValueChangedForDependence.
                    if ((null == isRelevantChanged_))
                    {
                        Implementor_.IsRelevantChanged += OnIsRelevantChanged;

                    }
                    isRelevantChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    isRelevantChanged_ -= value;
                    if ((null == isRelevantChanged_))
                    {
                        Implementor_.IsRelevantChanged -= OnIsRelevantChanged;
                    }
                }
            }
        }

        private void OnIsRelevantChanged(Object sender, PropertyChangedEventArgs<bool> e)
        {
            EventHandler<PropertyChangedEventArgs<bool>> work = isRelevantChanged_;
            if (null != work)
            {
                work(this, e);
            }

            this.FireIsRelevantChanged(e);
        }
    }
}
