/*
 * Setting whose value can also be written, either synchronously or asynchronously, with reads and
 * writes handled by subclass hooks. It adds a ConstraintChanged event that tells the subclass when
 * listeners appear or disappear. It also routes the base typed value back through its own Value,
 * so every Value property reads the same hook.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    public abstract class ReadWriteSetting<T> : Setting<T>
    {
        private readonly object _locker = new object();

        private event EventHandler<PropertyChangedEventArgs<Constraint<T>>> _constraintChanged;

        protected abstract T GetRWTypedValueCore();
        protected abstract void SetRWTypedValueCore(T value);
        protected abstract void SetRWAsyncTypedValueCore(T value);
        protected abstract bool CanSetValueOnlineCore();
        public abstract ConstraintManager<T> TypeConstraintManager();
        protected abstract void ConstraintChangedListenersPresent(bool present);

        internal ReadWriteSetting(string name)
            : base(name)
        {
        }

        /// <summary>
        /// The subclass hook is called under the lock with true just before the first handler is
        /// added and with false after removing leaves none. Taking the lock in both accessors keeps
        /// that check and the change to the list from interleaving.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<Constraint<T>>> ConstraintChanged
        {
            add
            {
                lock (_locker)
                {
                    if (_constraintChanged == null || _constraintChanged.GetInvocationList().Length == 0)
                    {
                        ConstraintChangedListenersPresent(true);
                    }
                    _constraintChanged += value;
                }
            }
            remove
            {
                lock (_locker)
                {
                    _constraintChanged -= value;
                    if (_constraintChanged == null || _constraintChanged.GetInvocationList().Length == 0)
                    {
                        ConstraintChangedListenersPresent(false);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the read-only base property to add a setter. Reads through a base-typed reference
        /// still reach the same getter via GetTypedValueCore.
        /// </summary>
        public new T Value
        {
            get { return GetRWTypedValueCore(); }
            set { SetRWTypedValueCore(value); }
        }

        public void SetValueAsync(T value)
        {
            // The setting is frozen before the asynchronous write starts, so IsFrozenChanged
            // listeners see the freeze first.
            IsFrozen = true;
            SetRWAsyncTypedValueCore(value);
        }

        public bool CanSetValueOnline
        {
            get { return CanSetValueOnlineCore(); }
        }

        protected sealed override T GetTypedValueCore()
        {
            return Value;
        }

        protected void FireConstraintChanged(PropertyChangedEventArgs<Constraint<T>> e)
        {
            // Copying to a local first means a handler removed on another thread between the null
            // check and the call cannot leave a null delegate to invoke.
            EventHandler<PropertyChangedEventArgs<Constraint<T>>> handler = _constraintChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
