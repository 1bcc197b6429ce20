/*
 * Holds one in-memory value of type T, exposed as a read-write setting whose changes are reported
 * to listeners. Setting Value stores it, asks the optional RouteFormatUpdater to TryUpdate, then
 * raises TypedValueChangedForDependence and then TypedValueChanged, both carrying the new value.
 * Asynchronous and online setting are reported as unavailable, and SetValueAsync and Cancel throw
 * NotSupportedException. IsRelevant reads a field that no member of this class changes, and
 * IsRelevantChanged is not raised here.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    internal class GenericCollectionImplementor<T> : ICollectionImplementor<T>
    {
        # region Initialization

        /// <summary>
        /// Constructor for generic element of <b>IIndependent</b> object collection That may be updating the PostProcess data output format  
        /// </summary>
        /// <param name="updater">Route data format updating delegate</param>
        public GenericCollectionImplementor(RouteFormatUpdater updater = null)
        {
            // The updater is optional; with null, setting Value triggers no route format update.
            updater_ = updater;
        }

        #endregion

        #region Interfaces

        //ICollectionImplementor<bool>
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        //ICollectionImplementor<T>
        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChanged;
        /// <summary>
        /// Raised on every set, before TypedValueChanged.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence;

        //ISetting

        public T Value
        {
            get { return value_; }
            set
            {
                // There is no equality check: assigning the same value still runs the updater and
                // raises both events.
                value_ = value;

                if (updater_ != null)
                {
                    updater_.TryUpdate();
                }

                // Copying the delegate to a local before the null check keeps the call valid if
                // the last handler unsubscribes between the check and the call.
                EventHandler<PropertyChangedEventArgs<T>> valueChanged = TypedValueChangedForDependence;
                if (valueChanged != null)
                {
                    valueChanged(this, new PropertyChangedEventArgs<T>(value));
                }

                valueChanged = TypedValueChanged;
                if (valueChanged != null)
                {
                    valueChanged(this, new PropertyChangedEventArgs<T>(value));
                }
            }
        }
        
        public bool IsRelevant
        {
            get { return IsRelevant_; }
        }
        
        public ValueAccess Access
        {
            get { return ValueAccess.ReadWrite; }
        }
        
        public SettingDynamics Dynamics
        {
            get { return SettingDynamics.Value; }
        }

        //IAsyncSettingValue<T>

        public bool CanSetValueAsync
        {
            get { return false; }
        }
        
        public bool CanSetValueOnline
        {
            get { return false; }
        }

        public T SetValueAsync
        {
            // The property is write-only, and any assignment throws.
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

        //Object

        public void Dispose()
        {
            
        }

        # endregion

        # region Implementation

        private readonly RouteFormatUpdater updater_;
        /// <summary>
        /// Starts as default(T) until Value is first set.
        /// </summary>
        private T value_ = default(T);
        private bool IsRelevant_ = true;
        #endregion

    }
}
