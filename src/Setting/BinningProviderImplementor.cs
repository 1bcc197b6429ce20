/*
 * A setting that chooses hardware or software binning and keeps a software binning worker's route
 * membership and output region in step. It listens for output-region changes and for the worker's
 * input-format changes. Input-format changes copy the input regions and orientation into every
 * validator of each generic collection constraint. The worker belongs in the route only when the
 * value is Software and the output regions are binned. relevant_ holds the last state sent to
 * RouteUpdater, so the route is updated only when that state flips. Dispose detaches both
 * handlers.
 */
namespace TorleTo.DataProcessing.Setting
{
    using System;

    using TorleTo.SensingDevices;
    using TorleTo.DataStorage;

    internal class BinningProviderImplementor : ICollectionImplementor<FeatureProvider>
    {
        RouteUpdater RouteUpdater_;
        DataWorker DataWorker_;
        RegionsOfInterestSetting outputRegions_;
        ConstraintManager<CollectionConstraint<FeatureProvider>, FeatureProvider> ConstraintManager_;
        /// <summary>
        /// Holds the last relevance passed to the route updater and is compared with a fresh
        /// Relevant() result to detect a change.
        /// </summary>
        bool relevant_;

        #region Construction and Dispose

        public BinningProviderImplementor(RouteUpdater routeUpdater, 
                                          DataWorker dataWorker, 
                                          ConstraintManager<CollectionConstraint<FeatureProvider>, FeatureProvider> constraintManager,
                                          RegionsOfInterestSetting regions)
        {
            RouteUpdater_ = routeUpdater;
            DataWorker_ = dataWorker;
            ConstraintManager_ = constraintManager;
            outputRegions_ = regions;

            outputRegions_.TypedValueChangedForDependence += RegionsTypedValueChangedForDependence;

            // The field initializer for value_ runs before this body and sets Hardware, so this is
            // false at construction and no route update is made yet.
            relevant_ = Relevant();

            this.DataWorker_.InputFormatChanged += DataWorker__InputFormatChanged;
        }

        private void DataWorker__InputFormatChanged(object sender, PropertyChangedEventArgs<RouteDataFormat> e)
        {
            foreach (Constraint<FeatureProvider> c in this.ConstraintManager_.ConstraintCollection)
            {
                var collectionValidator = c as GenericCollectionConstraint<FeatureProvider>;

                if (collectionValidator != null)
                {
                    foreach (ISettingValidator val in collectionValidator.Validators)
                    {
                        // e.Value is the worker's new input format; its sensor regions and
                        // orientation are what the binning validators check against.
                        val.InputRegions = e.Value.SensorFormat.Regions;
                        val.InputOrientation = e.Value.SensorFormat.Orientation;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Set notified output region value to software binning worker.
        /// </summary>
        private void OnValueChanged()
        {
            // Every region change reaches this method, even in Hardware mode, so the worker must
            // be a SoftwareBinningWorker or an InvalidCastException is thrown.
            var workerAsT = DataWorker_ as SoftwareBinningWorker;

            if(workerAsT == null)
            {
                throw new InvalidCastException("BinningProviderImplementor::OnValueChange - data work is not a softwarebinningprocess");
            }

            workerAsT.OutputRegion = outputRegions_.Value;
        }

        private void RegionsTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
        {
            // In Software mode a region change can toggle whether binning is needed, so relevance
            // is re-evaluated before the region is pushed; otherwise only the region is pushed.
            if (value_ == FeatureProvider.Software)
                OnIsRelevant();
            else
                OnValueChanged();
        }

        private void OnIsRelevant()
        {
            var isRelevantLocal = Relevant();
            // Only a flip in relevance calls UpdateRoute, passing the new state, so repeated equal
            // results cause no route change.
            if(relevant_ != isRelevantLocal)
            {
                relevant_ = isRelevantLocal;
                AddRemoveProcessToRouter(relevant_);
            }

            OnValueChanged();
        }

        private bool Relevant()
        {
            // For example, Software with unbinned output regions gives false, and the worker is
            // kept out of the route.
            return value_ == FeatureProvider.Software && IsSoftwareBinningRequired();
        }

        #region Value

        /// <summary>
        /// Value holder of the value property.
        /// </summary>
        FeatureProvider value_ = FeatureProvider.Hardware;

        private void AddRemoveProcessToRouter(bool relevant)
        {
            RouteUpdater_.UpdateRoute(DataWorker_, relevant);
        }


        #endregion

        #region ISetting implementations


        #region Value related implementations

        public FeatureProvider Value
        {
            get
            {
                return value_;
            }
            set
            {
                // Setting the current value again raises no events and causes no route update.
                if (value_ != value)
                {
                    value_ = value;

                    RaiseEvents();
                }
            }
        }

        public bool IsRelevant
        {
            // Unlike Relevant(), this ignores whether the regions are binned and reports only
            // whether Software is selected.
            get { return value_ == FeatureProvider.Software; }
        }

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        public event EventHandler<PropertyChangedEventArgs<FeatureProvider>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<FeatureProvider>> TypedValueChangedForDependence;

        #region RaiseEvents()

        void RaiseEvents()
        {
            // Dependence observers are notified first, then user observers, then IsRelevantChanged
            // listeners.
            if (TypedValueChangedForDependence != null)  // all observers without validation workflow 
            {
                TypedValueChangedForDependence(this, new PropertyChangedEventArgs<FeatureProvider>(value_));
            }

            if (TypedValueChanged != null)  // user observers
            {
                TypedValueChanged(this, new PropertyChangedEventArgs<FeatureProvider>(value_));
            }

            // Raise the event when the status is changed.
            if (IsRelevantChanged != null)
            {
                IsRelevantChanged(this, new PropertyChangedEventArgs<bool>(IsRelevant));
            }

            // The route and output region are updated only after all observers have been notified
            // of the new value.
            OnIsRelevant();
        }
        #endregion


        #endregion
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

        public FeatureProvider SetValueAsync
        {
            // Asynchronous setting is not offered (CanSetValueAsync is false), so writing this
            // property always throws.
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

        public void Dispose()
        {
            // Both subscriptions made in the constructor are removed here; without Dispose the
            // region setting and worker keep this object alive.
            outputRegions_.TypedValueChangedForDependence -= RegionsTypedValueChangedForDependence;

            this.DataWorker_.InputFormatChanged -= DataWorker__InputFormatChanged;
        }

        private bool IsSoftwareBinningRequired()
        {
            // Reads the current region collection, so it reflects region changes made before the
            // handler runs.
            return outputRegions_.Value.IsBinned;
        }
    }
}
