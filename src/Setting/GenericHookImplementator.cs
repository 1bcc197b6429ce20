/*
 * Adapts a boolean hook to the collection implementor interface. The value lives in memory, and
 * assigning a different value stores it, raises TypedValueChanged and
 * TypedValueChangedForDependence, then asks RouteUpdater to update the route for the
 * GenericHookWorker. Its capabilities are fixed: always relevant, read-write, value dynamics, with
 * no online, async or cancel support.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    class GenericHookImplementator : ICollectionImplementor<bool>
    {
        bool value_;
        RouteUpdater RouteUpdater_;
        GenericHookWorker GenericHookProcess_;

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChanged;
        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChangedForDependence;

        public GenericHookImplementator(RouteUpdater routeUpdater, GenericHookWorker genericHookProcess)
        {
            RouteUpdater_ = routeUpdater;
            GenericHookProcess_ = genericHookProcess;
        }

        public bool Value
        {
            get { return value_; }

            set
            {
                ProcessUpdate(value);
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
        {
        }

        void ProcessUpdate(bool value)
        {
            // Assigning the current value does nothing: no events and no route update. value_
            // starts false, so setting false first is ignored, while setting true stores it,
            // raises both events with true and then calls UpdateRoute with the worker and true.
            if (this.Value.Equals(value)) { return; }
            // Stored before raising so handlers that read Value see the new state, and the route
            // is updated only after all listeners ran.
            this.value_ = value;
            var tvc = TypedValueChanged;
            if (tvc != null)
            {
                tvc(this, new PropertyChangedEventArgs<bool>(value));
            }

            tvc = TypedValueChangedForDependence;
            if (tvc != null)
            {
                tvc(this, new PropertyChangedEventArgs<bool>(value));
            }

            RouteUpdater_.UpdateRoute(GenericHookProcess_, value);
        }
    }
}
