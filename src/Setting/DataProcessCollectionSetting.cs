/*
 * Exposes a string setting whose value, access, relevance, dynamics and online-settable flag all
 * come from an IStringImplementor. Its three events are forwarded lazily. The setting subscribes
 * to the implementor's matching event only when its first handler is added, drops that
 * subscription when the last handler is removed, and re-raises each notification with itself as
 * sender. Dispose detaches all three forwarders and disposes the implementor.
 */
using System;
using TorleTo.DataProcessing.Setting;

namespace TorleTo.DataProcessing.Setting
{
    public class DataProcessCollectionSetting : StringSetting
    {
        /// <summary>
        /// Backing object for every value and state query; Dispose disposes it.
        /// </summary>
        private readonly IStringImplementor implementor_;
        private readonly ConstraintManager<string> constraintManager_;
        /// <summary>
        /// One lock shared by all three event accessors.
        /// </summary>
        private readonly Object locker_ = new Object();

        #region Creation and Destruction

        /// <summary>
        /// The constraint manager reaches the base constructor before the null check here, and a
        /// null manager ends construction with ArgumentNullException.
        /// </summary>
        internal DataProcessCollectionSetting(String name, IStringImplementor implementor, ConstraintManager<StringConstraint, string> constraintManager)
            : base(name, implementor, constraintManager)
        {
            implementor_ = implementor;
            if (constraintManager == null)
            {
                throw new ArgumentNullException("constraintManager is null");
            }
            constraintManager_ = constraintManager;
        }

        #endregion

        #region ValueChanged

        private EventHandler<PropertyChangedEventArgs<string>> valueChanged_;

        public override event EventHandler<PropertyChangedEventArgs<string>> ValueChanged
        {
            add
            {
                lock (locker_)
                {
                    // The implementor is subscribed only when the first handler arrives, so this
                    // setting adds at most one forwarding handler to it per event.
                    if (valueChanged_ == null)
                    {
                        implementor_.TypedValueChanged += OnValueChanged;
                    }
                    valueChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    valueChanged_ -= value;
                    // Once the last handler is gone the forwarder is detached, so the implementor
                    // no longer calls back into this setting for this event.
                    if (valueChanged_ == null)
                    {
                        implementor_.TypedValueChanged -= OnValueChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Re-raises with this setting as sender; the local copy keeps a concurrent removal from
        /// nulling the delegate between the check and the call.
        /// </summary>
        private void OnValueChanged(object sender, PropertyChangedEventArgs<string> e)
        {
            EventHandler<PropertyChangedEventArgs<string>> handler = valueChanged_;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region TypedValueChangedForDependence

        private EventHandler<PropertyChangedEventArgs<string>> typedValueChangedForDependence_;

        /// <summary>
        /// Forwarded the same way as ValueChanged, from the implementor's
        /// TypedValueChangedForDependence.
        /// </summary>
        public override event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence
        {
            add
            {
                lock (locker_)
                {
                    if (typedValueChangedForDependence_ == null)
                    {
                        implementor_.TypedValueChangedForDependence += OnTypedValueChangedForDependence;
                    }
                    typedValueChangedForDependence_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    typedValueChangedForDependence_ -= value;
                    if (typedValueChangedForDependence_ == null)
                    {
                        implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence;
                    }
                }
            }
        }
        
        /// <summary>
        /// Copies a value pushed from another setting into this one only when it differs, so an
        /// identical value causes no write to the implementor.
        /// </summary>
        internal void DataProcessTypedValueChanged(object sender, PropertyChangedEventArgs<string> e)
        {
            if(!this.Value.Equals(e.Value))
                this.Value = e.Value;
        }

        private void OnTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<string> e)
        {
            EventHandler<PropertyChangedEventArgs<string>> handler = typedValueChangedForDependence_;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region IsRelevantChanged
        private EventHandler<PropertyChangedEventArgs<bool>> isRelevantChanged_;
        /// <summary>
        /// Forwarded the same way, for changes in whether the setting is relevant.
        /// </summary>
        public override event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged
        {
            add
            {
                lock (locker_)
                {
                    if (isRelevantChanged_ == null)
                    {
                        implementor_.IsRelevantChanged += OnIsRelevantChanged;
                    }
                    isRelevantChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    isRelevantChanged_ -= value;
                    if (isRelevantChanged_ == null)
                    {
                        implementor_.IsRelevantChanged -= OnIsRelevantChanged;
                    }
                }
            }
        }


        private void OnIsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            EventHandler<PropertyChangedEventArgs<bool>> handler = isRelevantChanged_;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Both accessors return the manager given at construction.
        /// </summary>
        public sealed override ConstraintManager<string> TypeConstraintManager()
        {
            return constraintManager_;
        }

        internal sealed override ConstraintManager<string> GetTypeConstraintManager()
        {
            return constraintManager_;
        }

        protected sealed override bool CanSetValueOnlineCore()
        {
            return implementor_.CanSetValueOnline;
        }

        /// <summary>
        /// Value reads and writes go straight to the implementor; this class keeps no copy of the
        /// value.
        /// </summary>
        protected sealed override string GetRWTypedValueCore()
        {
            return implementor_.Value;
        }

        protected sealed override void SetRWTypedValueCore(string value)
        {
            implementor_.Value = value;
        }

        /// <summary>
        /// Asynchronous writes are rejected for this setting type.
        /// </summary>
        protected sealed override void SetRWAsyncTypedValueCore(string value)
        {
            throw new Exception("This function is not appropriate for this device.");
        }

        protected sealed override bool GetIsRelevantCore()
        {
            return implementor_.IsRelevant;
        }

        protected sealed override ValueAccess GetAccessCore()
        {
            return implementor_.Access;
        }

        protected sealed override SettingDynamics GetSettingDynamicsCore()
        {
            return implementor_.Dynamics;
        }

        /// <summary>
        /// Both listener hooks are empty; event wiring to the implementor is handled by this
        /// class's own event accessors.
        /// </summary>
        protected sealed override void ConstraintChangedListenersPresent(bool present)
        {
        }

        protected sealed override void ValueChangedListenersPresent(bool present)
        {
        }

        internal sealed override ExperimentModels GetModelsCore()
        {
            throw new Exception("The method or operation is not implemented.");
        }


        /// <summary>
        /// Removes all three forwarders whether or not any handler is attached, then disposes the
        /// implementor, which this setting treats as its own.
        /// </summary>
        public sealed override void Dispose()
        {
            implementor_.TypedValueChanged -= OnValueChanged;
            implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence;
            implementor_.IsRelevantChanged -= OnIsRelevantChanged;
            implementor_.Dispose();
        }

    }
}
