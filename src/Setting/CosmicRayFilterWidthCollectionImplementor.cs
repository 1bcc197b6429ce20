/*
 * Setting that holds the cosmic-ray filter width and ties it to the correction worker and to two
 * other settings. A new width is announced first through the dependence event, then through the
 * normal change event, and is then written to the worker's KernelSize. Changes to the enable
 * setting are passed on as relevance changes and add or remove the worker on the route. Changes to
 * the correction method go straight to the worker. The constructor subscribes to three events that
 * only Dispose removes.
 */
using System;
using System.Collections.ObjectModel;

namespace TorleTo.DataProcessing.Setting
{
    class CosmicRayFilterWidthCollectionImplementor : ICollectionImplementor<int>
    {
        public event EventHandler<PropertyChangedEventArgs<int>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<int>> TypedValueChangedForDependence;

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        private int filterWidth_;

        private CollectionSetting<bool> cosmicRayEnable_;

        private ReadOnlyCollection<int> dataCollection_;

        private RouteUpdater RouteUpdater_;

        private DataWorker DataWorker_;

        private CollectionSetting<CosmicRayCorrectionMethod> CorrectionMethod_;

        /// <summary>
        /// The data worker must be a CosmicRayCorrectionWorker, since width and method changes cast
        /// it to that type.
        /// </summary>
        public CosmicRayFilterWidthCollectionImplementor(RouteUpdater routeUpdater, DataWorker dataWorker, ReadOnlyCollection<int> values,
            CollectionSetting<bool> cosmicRayEnable, CollectionSetting<CosmicRayCorrectionMethod> correctionMethod)
        {
            RouteUpdater_ = routeUpdater;
            DataWorker_ = dataWorker;
            dataCollection_ = values;
            cosmicRayEnable_ = cosmicRayEnable;
            CorrectionMethod_ = correctionMethod;
            DataWorker_.InputFormatChanged += DataWorkerInputFormatChanged;
            cosmicRayEnable_.TypedValueChangedForDependence += CosmicRayEnableTypedValueChangedForDependence;
            CorrectionMethod_.TypedValueChangedForDependence += CorrectionMethodTypedValueChangedForDependence;
        }

        public int Value
        {
            get
            {
                return filterWidth_;
            }
            set
            {
                // Equal values raise nothing; the field starts at 0, so a first value of 0 is
                // ignored.
                if (filterWidth_ != value)
                {
                    filterWidth_ = value;
                    PropertyChangeNotifier(value);
                }
            }
        }

        public bool IsRelevant
        {
            get
            {
                // Relevant only while cosmic-ray correction is enabled and the enable setting is
                // itself relevant.
                return cosmicRayEnable_.Value && cosmicRayEnable_.IsRelevant;
            }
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

        /// <summary>
        /// The setting is synchronous only: the async setter and Cancel throw
        /// NotSupportedException, in line with CanSetValueAsync and CanCancel being false.
        /// </summary>
        public int SetValueAsync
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

        /// <summary>
        /// Must be called to detach from the worker and the two settings, otherwise their events
        /// keep this object alive.
        /// </summary>
        public void Dispose()
        {
            DataWorker_.InputFormatChanged -= DataWorkerInputFormatChanged;
            cosmicRayEnable_.TypedValueChangedForDependence -= CosmicRayEnableTypedValueChangedForDependence;
            CorrectionMethod_.TypedValueChangedForDependence -= CorrectionMethodTypedValueChangedForDependence;
        }

        private void DataWorkerInputFormatChanged(object sender, PropertyChangedEventArgs<RouteDataFormat> e)
        {
        }

        private void CosmicRayEnableTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<bool> args)
        {
            // The enable setting's own arguments are forwarded, so listeners receive the enable
            // value rather than IsRelevant; after that the worker is added to or removed from the
            // route according to the recomputed relevance.
            EventHandler<PropertyChangedEventArgs<bool>> handler = IsRelevantChanged;
            if (handler != null)
                handler(this, args);
            AddRemoveProcessToRouter(IsRelevant);
        }

        private void CorrectionMethodTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<CosmicRayCorrectionMethod> e)
        {
            ((CosmicRayCorrectionWorker)DataWorker_).Method = e.Value;
        }

        private void AddRemoveProcessToRouter(bool relevant)
        {
            RouteUpdater_.UpdateRoute(DataWorker_, relevant);
        }

        private void PropertyChangeNotifier(int filterWidth)
        {
            PropertyChangedEventArgs<int> dependenceArgs = new PropertyChangedEventArgs<int>(filterWidth);
            // Copying each handler to a local before the null check stops a listener that
            // unsubscribes in between from causing a call on null.
            EventHandler<PropertyChangedEventArgs<int>> dependenceHandler = TypedValueChangedForDependence;
            if (dependenceHandler != null)
                dependenceHandler(this, dependenceArgs);
            PropertyChangedEventArgs<int> args = new PropertyChangedEventArgs<int>(filterWidth);
            EventHandler<PropertyChangedEventArgs<int>> handler = TypedValueChanged;
            if (handler != null)
                handler(this, args);
            ((CosmicRayCorrectionWorker)DataWorker_).KernelSize = filterWidth;
        }
    }
}
