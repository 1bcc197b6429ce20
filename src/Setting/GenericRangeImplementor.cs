/*
 * Holds a struct value in memory for a range setting, remembering the constructor value as its
 * default. Every assignment stores the value and raises TypedValueChangedForDependence, then
 * TypedValueChanged, then asks the optional RouteFormatUpdater to try an update. No equality check
 * is made, so repeated equal values still notify. After Dispose, Value and the relevance, access,
 * dynamics and capability getters throw ObjectDisposedException named after the setting, while
 * DefaultValue still answers.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    class GenericRangeImplementor<T> : IRangeImplementor<T> where T : struct
    {
        T value_;
        /// <summary>
        /// Fixed at construction to the initial value; later assignments do not change it, and
        /// HasDefaultValue is always true.
        /// </summary>
        T DefaultValue_;
        string name_;
        readonly object locker_ = new object();
        bool disposed_;
        /// <summary>
        /// Optional; when null, value changes only raise events.
        /// </summary>
        readonly RouteFormatUpdater updater_;

        public event EventHandler<PropertyChangedEventArgs<T>> MeasuredValueChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence;
        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChanged;

        public GenericRangeImplementor(string name, T value, RouteFormatUpdater updater = null)
        {
            name_ = name;
            value_ = value;
            disposed_ = false;
            DefaultValue_ = value;
            updater_ = updater;
        }

        void OnValueChanged(object sender, PropertyChangedEventArgs<T> e)
        {
            EventHandler<PropertyChangedEventArgs<T>> handler = TypedValueChanged;
            if (handler != null)
            {
                // A null argument means the current Value is read at raise time.
                // RaiseValueChangedEvents always passes null, so listeners receive the value just
                // stored.
                var value = (e == null) ? this.Value : e.Value;
                handler(this, new PropertyChangedEventArgs<T>(value));
            }
        }

        void OnTypedValueChangedForDependents(object sender, PropertyChangedEventArgs<T> e)
        {
            EventHandler<PropertyChangedEventArgs<T>> handler = TypedValueChangedForDependence;
            if (handler != null)
            {
                var value = (e == null) ? this.Value : e.Value;
                handler(this, new PropertyChangedEventArgs<T>(value));
            }
        }

        void RaiseValueChangedEvents()
        {
            // Dependents are notified before ordinary TypedValueChanged listeners, and the updater
            // runs only after both.
            OnTypedValueChangedForDependents(this, null);
            OnValueChanged(this, null);

            if (updater_ != null) { updater_.TryUpdate(); }
        }

        public T DefaultValue
        {
            get { return DefaultValue_; }
        }

        public bool HasDefaultValue
        {
            get { return true; }
        }

        public T Value
        {
            get 
            {
                if (disposed_ == false) { return value_; }
                else { throw new ObjectDisposedException(name_); }
            }

            set 
            {
                // Assignment after Dispose throws instead of storing, so no events or updates
                // follow disposal.
                if (disposed_ == false)
                {
                    value_ = value;
                    RaiseValueChangedEvents();
                }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public T? MeasuredValue
        {
            get
            {
                // No measured value is ever reported: the getter returns null until disposal and
                // throws afterwards.
                if (disposed_ == false) { return null; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public bool IsRelevant
        {
            get 
            {
                if (disposed_ == false) { return true; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public ValueAccess Access
        {
            get 
            {
                if (disposed_ == false) { return ValueAccess.ReadWrite; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public SettingDynamics Dynamics
        {
            get 
            {
                if (disposed_ == false) { return SettingDynamics.Value | SettingDynamics.IsRelevant; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public bool CanSetValueAsync 
        {
            get
            {
                if (disposed_ == false) { return false; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public bool CanSetValueOnline 
        {
            get
            {
                if (disposed_ == false) { return false; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        /// <summary>
        /// Throws NotSupportedException whether or not the object is disposed, as does Cancel,
        /// unlike the property getters.
        /// </summary>
        public void SetValueAsync(T value)
        {
            throw new NotSupportedException("This property is not for this device.");
        }

        public bool CanCancel 
        {
            get
            {
                if (disposed_ == false) { return false;  }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this device.");
        }

        public bool IsBusy
        {
            get 
            {
                if (disposed_ == false) { return false; }
                else { throw new ObjectDisposedException(name_); }
            }
        }

        public void Dispose()
        {
            // Dispose may be called repeatedly. Close runs only on the first call, and the flag
            // stays true.
            if (disposed_ == false) { this.Close(); }
            disposed_ = true;
        }

        void Close()
        {
        }
    }
}
