/*
 * Root of the settings model: a named value whose value, relevance, access, dynamics, models and
 * constraint manager all come from abstract hooks. It raises events for value, relevance and
 * frozen-state changes. The ValueChanged event uses custom accessors that report to the subclass
 * when the first listener arrives or the last one leaves. IsFrozen is the only state kept here
 * besides the name.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    public abstract class Setting
    {
        private readonly string _name;
        private bool isFrozen;
        private readonly object _locker = new object();

        private event EventHandler<PropertyChangedEventArgs<object>> _valueChanged;
        public virtual event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> IsFrozenChanged;

        protected abstract object GetValueCore();
        protected abstract bool GetIsRelevantCore();
        protected abstract ValueAccess GetAccessCore();
        protected abstract SettingDynamics GetSettingDynamicsCore();
        internal abstract ExperimentModels GetModelsCore();
        protected abstract void ValueChangedListenersPresent(bool present);
        public abstract ConstraintManager GetConstraintManager();
        public abstract void Dispose();

        /// <summary>
        /// ValueChangedListenersPresent(true) runs under the lock just before the first
        /// subscription, and false after an unsubscription leaves none. Subclasses can use this to
        /// start or stop their own change tracking.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<object>> ValueChanged
        {
            add
            {
                lock (_locker)
                {
                    if (_valueChanged == null || _valueChanged.GetInvocationList().Length == 0)
                    {
                        ValueChangedListenersPresent(true);
                    }
                    _valueChanged += value;
                }
            }
            remove
            {
                lock (_locker)
                {
                    _valueChanged -= value;
                    if (_valueChanged == null || _valueChanged.GetInvocationList().Length == 0)
                    {
                        ValueChangedListenersPresent(false);
                    }
                }
            }
        }

        protected Setting(string name)
        {
            _name = name;
            isFrozen = false;
        }

        public object Value
        {
            get { return GetValueCore(); }
        }

        public SettingDynamics SettingDynamics
        {
            get { return GetSettingDynamicsCore(); }
        }

        public ValueAccess Access
        {
            get { return GetAccessCore(); }
        }

        internal ExperimentModels Models
        {
            get { return GetModelsCore(); }
        }

        public string Name
        {
            get { return _name; }
        }

        public bool IsRelevant
        {
            get { return GetIsRelevantCore(); }
        }

        public bool IsFrozen
        {
            get { return isFrozen; }
            // Assigning the same value returns early, so IsFrozenChanged fires only on a real
            // change.
            internal set
            {
                if (isFrozen == value)
                {
                    return;
                }
                isFrozen = value;
                PropertyChangedEventArgs<bool> args = new PropertyChangedEventArgs<bool>(value);
                EventHandler<PropertyChangedEventArgs<bool>> handler = IsFrozenChanged;
                if (handler != null)
                {
                    handler(this, args);
                }
            }
        }

        protected virtual void FireValueChanged(PropertyChangedEventArgs<object> e)
        {
            // The copy to a local keeps the invoked delegate stable if another thread unsubscribes
            // between the check and the call.
            EventHandler<PropertyChangedEventArgs<object>> handler = _valueChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void FireIsRelevantChanged(PropertyChangedEventArgs<bool> e)
        {
            EventHandler<PropertyChangedEventArgs<bool>> handler = IsRelevantChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void FireIsFrozenChanged(PropertyChangedEventArgs<bool> e)
        {
            EventHandler<PropertyChangedEventArgs<bool>> handler = IsFrozenChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
