/*
 * Setting that holds the chosen cosmic ray correction method and ties its relevance to a boolean
 * enable setting. The constructor subscribes to the enable setting's dependence event and Dispose
 * unsubscribes, so Dispose is needed to release that link. Changing Value raises the dependence
 * event before the ordinary value-changed event. Changes to the enable setting are passed on as
 * IsRelevantChanged. Asynchronous setting and cancellation throw NotSupportedException.
 */
using System;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    public class CosmicRayFilterCollectionImplementor : ICollectionImplementor<CosmicRayCorrectionMethod>
    {
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event EventHandler<PropertyChangedEventArgs<CosmicRayCorrectionMethod>> TypedValueChanged;
        public event EventHandler<PropertyChangedEventArgs<CosmicRayCorrectionMethod>> TypedValueChangedForDependence;
        private readonly ReadOnlyCollection<CosmicRayCorrectionMethod> valueCollection_;
       
        private CosmicRayCorrectionMethod filterType_;
        private CollectionSetting<bool> CosmicRayEnable_;

        /// <summary>
        /// Value starts at the enum's default value until it is first set.
        /// </summary>
        public CosmicRayFilterCollectionImplementor(ReadOnlyCollection<CosmicRayCorrectionMethod> values, CollectionSetting<bool> cosmicRayEnable)
        {
            valueCollection_ = values;
            CosmicRayEnable_ = cosmicRayEnable;
            CosmicRayEnable_.TypedValueChangedForDependence += CosmicRayEnableTypedValueChangedForDependence;
        }

        public void Dispose()
        {
            CosmicRayEnable_.TypedValueChangedForDependence -= CosmicRayEnableTypedValueChangedForDependence;
        }

        public CosmicRayCorrectionMethod Value
        {
            get { return filterType_; }
            set
            {
                // Setting the same value again raises no events.
                if (filterType_ != value)
                {
                    filterType_ = value;
                    PropertyChangeNotifier(value);
                }
            }
        }

        /// <summary>
        /// Relevant only while the enable setting is both on and itself relevant.
        /// </summary>
        public bool IsRelevant
        { get { return (CosmicRayEnable_.Value && CosmicRayEnable_.IsRelevant); } }

        public ValueAccess Access
        { get { return ValueAccess.ReadWrite; } }

        public SettingDynamics Dynamics
        { get { return SettingDynamics.Value; } }

        public bool CanSetValueAsync
        { get { return false; } }

        public bool CanSetValueOnline
        { get { return false; } }

        public CosmicRayCorrectionMethod SetValueAsync
        {
            set { throw new NotSupportedException("This property is not for this device."); }
        }

        public bool CanCancel
        { get { return false; } }
        public void Cancel()
        { throw new NotSupportedException("This property is not for this device."); }

        public bool IsBusy
        { get { return false; } }

        private void PropertyChangeNotifier(CosmicRayCorrectionMethod value)
        {
            PropertyChangedEventArgs<CosmicRayCorrectionMethod> args = new PropertyChangedEventArgs<CosmicRayCorrectionMethod>(value);
            // Each event is copied into a local before the null check, so a handler unsubscribing
            // between the check and the call cannot cause a null invocation. Dependence listeners
            // are told first, and each event gets its own args object.
            EventHandler<PropertyChangedEventArgs<CosmicRayCorrectionMethod>> temp = TypedValueChangedForDependence;
            if (temp != null)
            {
                temp(this, args);
            }
            PropertyChangedEventArgs<CosmicRayCorrectionMethod> args2 = new PropertyChangedEventArgs<CosmicRayCorrectionMethod>(value);
            temp = TypedValueChanged;
            if (temp != null)
            {
                temp(this, args2);
            }

        }

        /// <summary>
        /// The enable setting's event args are passed on unchanged, so handlers receive the enable
        /// setting's new boolean value rather than a recomputed IsRelevant.
        /// </summary>
        private void CosmicRayEnableTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<bool> e)
        {
            EventHandler<PropertyChangedEventArgs<bool>> temp = IsRelevantChanged;
            if (temp != null)
            {
                temp(this, e);
            }
        }
    }
}
