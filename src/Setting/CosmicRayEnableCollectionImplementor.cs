/*
 * Holds one boolean enable setting behind the setting interface, kept in memory only. Setting
 * Value to a different value raises TypedValueChangedForDependence and then TypedValueChanged,
 * each with its own argument carrying the new value; setting the same value raises nothing. The
 * setting always reports itself relevant and read-write and supports neither asynchronous nor
 * online setting. Cancel and SetValueAsync throw NotSupportedException.
 */
using System;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public class CosmicRayEnableCollectionImplementor 
        : ICollectionImplementor<bool>
    {
        /// <summary>
        /// Starts false, so a first assignment of false raises no events.
        /// </summary>
        private bool enable_;
        private readonly ReadOnlyCollection<bool> valueCollection_;

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChangedForDependence;

        public CosmicRayEnableCollectionImplementor(ReadOnlyCollection<bool> value)
        {
            valueCollection_ = value;
        }

        // Value for Setting I/F
        public bool Value
        {
            get
            {
                return enable_;
            }
            set
            {
                if (enable_ != value)
                {
                    enable_ = value;
                    this.PropertyChangeNotifier(value);
                }
            }
        }

        public bool IsRelevant
        {
            get { return true; }
        }

        public ValueAccess Access
        {
            get { return ValueAccess.ReadWrite; }
        }
        public SettingDynamics Dynamics
        {
            get { return SettingDynamics.Value; }
        }
        public bool CanSetValueAsync
        {
            get { return false; }
        }
        public bool CanSetValueOnline
        {
            get { return false; }
        }
        public bool SetValueAsync
        {
            set { throw new NotSupportedException("This property is not for this device."); }
        }
        public bool CanCancel
        {
            get { return false; }
        }
        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this device.");
        }
        public bool IsBusy
        {
            get { return false; }
        }
        public void Dispose()
        { }

        /// <summary>
        /// The dependence event goes first, so settings that depend on this one update before
        /// ordinary value listeners see the change. Each handler is copied to a local before its
        /// null check.
        /// </summary>
        private void PropertyChangeNotifier(bool value)
        {
             var changeHandler = new PropertyChangedEventArgs<bool>(value);
            var handler = this.TypedValueChangedForDependence;
            if (handler != null)
            {
                handler(this, changeHandler);
            }

            var changeHandler2 = new PropertyChangedEventArgs<bool>(value);
            handler = this.TypedValueChanged;
            if (handler != null)
            {
                handler(this, changeHandler2);
            }
        }
    }
}
