/*
 * Range setting for how many initial frames to discard. Writing a new Value updates the router's
 * route through InitialDiscardFrames before the dependence and value-changed events are raised, so
 * listeners see the route already updated. The setting is always relevant, read-write and
 * synchronous, and asynchronous setting or Cancel throw NotSupportedException.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    internal class InitialDiscardImplementer : IRangeImplementor<Int64>
    {
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<long>> TypedValueChanged;
        public event EventHandler<PropertyChangedEventArgs<long>> TypedValueChangedForDependence;

        Int64 framesToDiscard_;
        DataRouter router_;

        /// <summary>
        /// The starting count is stored without being pushed to the router; only later changes made
        /// through Value reach router_.Route.
        /// </summary>
        internal InitialDiscardImplementer(DataRouter router, Int64 framesToDiscard)
        {
            framesToDiscard_ = framesToDiscard;
            router_ = router;
        }

        public long Value
        {
            get { return framesToDiscard_; }
            set
            {
                // An equal value is ignored, so the route is not touched and no events fire.
                if (framesToDiscard_ != value)
                {
                    framesToDiscard_ = value;
                    router_.Route.InitialDiscardFrames = framesToDiscard_;
                    PropertyChangeNotifier(value);
                }
            }
        }
        public bool IsRelevant
        { get { return true; } }

        public ValueAccess Access
        { get { return ValueAccess.ReadWrite; } }

        public SettingDynamics Dynamics
        { get { return SettingDynamics.Value; } }

        public bool CanSetValueAsync
        { get { return false; } }

        public bool CanSetValueOnline
        { get { return false; } }

        public bool CanCancel
        { get { return false; } }

        public void Cancel()
        { throw new NotSupportedException("This property is not for this device."); }

        public bool IsBusy
        { get { return false; } }

        public int SetValueAsync
        {
            set { throw new NotSupportedException("This property is not for this device."); }
        }
        public void Dispose()
        {
        }

        private void PropertyChangeNotifier(Int64 value)
        {
            PropertyChangedEventArgs<Int64> args = new PropertyChangedEventArgs<Int64>(value);
            EventHandler<PropertyChangedEventArgs<long>> temp = TypedValueChangedForDependence;
            if (temp != null)
            {
                temp(this, args);
            }

            // Dependence listeners were notified first; this second event gets its own args object
            // carrying the same value.
            PropertyChangedEventArgs<Int64> args2 = new PropertyChangedEventArgs<long>(value);
            temp = TypedValueChanged;
            if (temp != null)
            {
                temp(this, args2);
            }
        }

        /// <summary>
        /// Raises IsRelevantChanged with the current IsRelevant, which is always true here.
        /// </summary>
        private void UpdateRelevance()
        {
            EventHandler<PropertyChangedEventArgs<bool>> temp = IsRelevantChanged;
            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs<bool>(IsRelevant));
            }

        }
    }
}
