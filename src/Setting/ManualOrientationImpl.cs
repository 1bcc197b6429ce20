/*
 * Applies a manually chosen image orientation to the orientation worker and decides whether that
 * worker belongs in the processing route. Relevance follows two boolean settings and the applied
 * orientation; whenever it changes, IsRelevantChanged is raised and the route is updated. A change
 * of the input orientation setting is copied into the worker's input sensor format. Setting Value
 * converts it to ImageOrientation by name, stores it on the worker, rechecks relevance and then
 * notifies listeners.
 */
using System;
using System.ComponentModel;
using TorleTo.SensingDevices;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    internal class ManualOrientationImpl<T> : ICollectionImplementor<T>
        where T : struct
    {
        private RouteUpdater RouteUpdater_;
        private OrientationWorker OrientationProcess_;

        private CollectionSetting<ImageOrientation> ResultantOrientation_;
        private CollectionSetting<ImageOrientation> InputOrientation_;
        private CollectionSetting<bool> OrientationEnable_;
        private CollectionSetting<bool> NormalizeOrientationEnable_;
        /// <summary>
        /// Starts false and is changed only inside UpdateRelevant, so relevance events and route
        /// updates fire only on transitions of GetRelevant.
        /// </summary>
        private bool cachedIsRelevant_;

        public ManualOrientationImpl(RouteUpdater routeUpdater, OrientationWorker orientationProcess,
            CollectionSetting<ImageOrientation> resultantOrientation, CollectionSetting<bool> orientationEnable,
            CollectionSetting<bool> normalizeOrientationEnable, CollectionSetting<ImageOrientation> inputOrientation,
            RegionsOfInterestSetting regions)
        {
            RouteUpdater_ = routeUpdater;
            OrientationProcess_ = orientationProcess;
            ResultantOrientation_ = resultantOrientation;
            OrientationEnable_ = orientationEnable;
            NormalizeOrientationEnable_ = normalizeOrientationEnable;
            InputOrientation_ = inputOrientation;
            // Dispose removes these three subscriptions; until it runs, the settings keep this
            // object referenced and keep driving the worker.
            OrientationEnable_.TypedValueChangedForDependence += OrientationEnableChanged;
            NormalizeOrientationEnable_.TypedValueChangedForDependence += NormalizeOrientationEnableChanged;
            InputOrientation_.TypedValueChangedForDependence += InputOrientationChanged;
        }

        public void Dispose()
        {
            OrientationEnable_.TypedValueChangedForDependence -= OrientationEnableChanged;
            NormalizeOrientationEnable_.TypedValueChangedForDependence -= NormalizeOrientationEnableChanged;
            InputOrientation_.TypedValueChangedForDependence -= InputOrientationChanged;
        }

        private void NormalizeOrientationEnableChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            UpdateRelevant();
        }

        private void OrientationEnableChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            UpdateRelevant();
        }

        private void UpdateRelevant()
        {
            bool relevant = GetRelevant();
            // Returns early when the outcome is unchanged, so repeated enable notifications with
            // the same result neither raise IsRelevantChanged nor touch the route.
            if (cachedIsRelevant_ == relevant) return;
            cachedIsRelevant_ = relevant;

            var handler = IsRelevantChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs<bool>(relevant));
            }

            RouteUpdater_.TryUpdateRoute(OrientationProcess_, relevant);
        }

        private void InputOrientationChanged(object sender, PropertyChangedEventArgs<ImageOrientation> e)
        {
            // Acts only when both InputFormat and SensorFormat exist and the orientation differs;
            // otherwise the event is ignored and the format is not reassigned.
            if(OrientationProcess_.InputFormat != null && OrientationProcess_.InputFormat.SensorFormat != null &&OrientationProcess_.InputFormat.SensorFormat.Orientation != e.Value)
            {
                var sFormat = OrientationProcess_.InputFormat.SensorFormat;

                sFormat = sFormat.With(orientation:e.Value);

                OrientationProcess_.InputFormat = OrientationProcess_.InputFormat.With(sFormat);
            }
        }

        #region implementations

        #region ICollectionImplementor implementation


        private T value_;
        public T Value
        {
            get { return value_; }
            set { ProcessUpdate(value); }
        }

        public bool IsRelevant
        {
            // Computed fresh each time rather than read from cachedIsRelevant_, so it reflects the
            // current enable settings even before any change event has arrived.
            get { return GetRelevant(); }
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

        public T SetValueAsync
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

        #endregion

        /// <summary>
        /// Example: orientation enable false, normalize enable true and applied orientation
        /// Unprocessed give false. The same settings with any other applied orientation give true,
        /// and orientation enable true gives true regardless.
        /// </summary>
        private bool GetRelevant()
        {
            if (OrientationEnable_.Value)
            {
                return true;
            }

            if (OrientationProcess_.OrientationApplied != ImageOrientation.Unprocessed && NormalizeOrientationEnable_.Value)
            {
                return true;
            }

            return false;
        }

        #region event implementations

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        
        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence;
        #endregion

        #endregion
        #region set value logics

        private void ProcessUpdate(T value)
        {
            // Assigning the current value again returns at once, with no parse, no worker change
            // and no events.
            if (Value.Equals(value)) return;

            value_ = value;
            // The conversion goes through the text of T's value, so that text must parse as an
            // ImageOrientation; Enum.Parse throws ArgumentException when it cannot.
            ImageOrientation imageOri = (ImageOrientation)Enum.Parse(typeof(ImageOrientation), value.ToString());

            // OrientationApplied must be set before UpdateRelevant, because GetRelevant reads it
            // when normalization is enabled.
            OrientationProcess_.OrientationApplied = imageOri;
            UpdateRelevant();

            RaisePropertyChangedEvent(value);
        }

        private void RaisePropertyChangedEvent(T value)
        {
            // Dependence listeners are notified before ordinary value listeners, each with its own
            // event args instance.
            var propertyChangedHandler = TypedValueChangedForDependence;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, new PropertyChangedEventArgs<T>(value));
            }

            propertyChangedHandler = TypedValueChanged;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, new PropertyChangedEventArgs<T>(value));
            }
        }
        #endregion
    }
}
