/*
 * Keeps the file name of a correction reference and feeds it to the matching data worker, while a
 * separate boolean setting decides whether that correction is relevant. When the boolean changes,
 * the relevance is cached and IsRelevantChanged is raised. The worker is then added to or removed
 * from the route, and the current file name is pushed to the worker again. When the name changes,
 * the worker is updated first and then value and dependence listeners are told. Dispose detaches
 * from the boolean setting, and a second call does nothing.
 */
using System;
using TorleTo.DataProcessing;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    internal class GenericCorrectionFileNameStringImplementor : IDataProcessInputFileSettingImplementor, IStringImplementor
    {
        private bool disposed_;

        private readonly object locker_ = new object();
        /// <summary>
        /// Starts false, so if the enable setting begins as true, no relevance event is raised
        /// until it next changes. IsRelevant itself reads the enable setting directly and does not
        /// use this cache.
        /// </summary>
        private bool cachedIsRelevant_ = false;
        private string baseFileNameValue_;

        CollectionSetting<bool> CorrectionEnable_;
        private RouteUpdater RouteUpdater_;
        private DataWorker DataWorker_;

        public GenericCorrectionFileNameStringImplementor(RouteUpdater routeUpdater, DataWorker dataWorker,
            CollectionSetting<bool> correctionEnable, string defaultFileName)
        {
            RouteUpdater_ = routeUpdater;
            DataWorker_ = dataWorker;
            CorrectionEnable_ = correctionEnable;
            baseFileNameValue_ = defaultFileName;
            DefaultValue = defaultFileName;
            // Subscribes to the dependence event so that the route follows the enable flag;
            // Dispose must run to remove this handler.
            CorrectionEnable_.TypedValueChangedForDependence += OnRelevantChanged;
        }

        public void Dispose()
        {
            if (disposed_) return;
            CorrectionEnable_.TypedValueChangedForDependence -= OnRelevantChanged;
            disposed_ = true;
        }

        public string Value
        {
            get
            {
                return baseFileNameValue_;
            }
            set
            {
                if (baseFileNameValue_ != value)
                {
                    // The worker and the listeners are notified before the field is assigned, so a
                    // handler that reads Value during these events still gets the previous name.
                    OnValueChanged(value);
                    baseFileNameValue_ = value;
                }
            }
        }

        #region IStringImplementor Members

        public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence;

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        
        public bool IsRelevant
        {
            get { return CorrectionEnable_.Value; }
        }

        private void OnRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            OnRelevantCorrectionChanged(e);
        }

        private void OnRelevantCorrectionChanged(PropertyChangedEventArgs<bool> e)
        {
            // The lock serializes the compare-and-update of the cached flag, so two concurrent
            // enable changes cannot both raise the event for one transition. Handlers and the
            // route update run while the lock is held.
            lock (locker_)
            {
                // Compares against the cache rather than e.Value. For example, with the cache
                // false and the enable setting now true, this raises IsRelevantChanged(true) and
                // adds the worker to the route; a repeated true raises nothing.
                if (CorrectionEnable_.Value != cachedIsRelevant_)
                {
                    cachedIsRelevant_ = CorrectionEnable_.Value;

                    var handler = IsRelevantChanged;
                    if (handler != null)
                    {
                        handler(this, new PropertyChangedEventArgs<bool>(cachedIsRelevant_));
                    }

                    AddRemoveProcessToRouter(CorrectionEnable_.Value);
                }
            }
        }

        private void AddRemoveProcessToRouter(bool relevant)
        {
            RouteUpdater_.UpdateRoute(DataWorker_, relevant);
            // Re-applies the current name so the worker's path matches Value after each route
            // change; a path that already matches is not reassigned.
            UpdateDataworker(Value);
        }

        private void UpdateDataworker(string value)
        {
            // The type tests run in order and the first match wins; a worker of none of these four
            // types receives no path. The background, flat field and intensity calibration workers
            // take ReferenceFullPath, while the blemish worker takes DefectMapFullPath.
            if (DataWorker_ as BackGroundSubtractionWorker != null)
            {
                var worker = (BackGroundSubtractionWorker)DataWorker_;
                if (worker.ReferenceFullPath != value)
                {
                    worker.ReferenceFullPath = value; ;
                }
            }
            else if (DataWorker_ as FlatFieldWorker != null)
            {
                var worker = (FlatFieldWorker)DataWorker_;
                if (worker.ReferenceFullPath != value)
                {
                    worker.ReferenceFullPath = value;
                }
            }
            else if (DataWorker_ as BlemishCorrectionWorker != null)
            {
                var worker = (BlemishCorrectionWorker)DataWorker_;
                if (worker.DefectMapFullPath != value)
                {
                    worker.DefectMapFullPath = value;
                }
            }
            else if (DataWorker_ as IntensityCalibrationProcess != null)
            {
                var worker = DataWorker_ as IntensityCalibrationProcess;
                if(worker.ReferenceFullPath != value)
                {
                    worker.ReferenceFullPath = value;
                }
            }
        }

        private void OnValueChanged(string value)
        {
            UpdateDataworker(value);

            var propertyChangedHandler = TypedValueChanged;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, new PropertyChangedEventArgs<string>(value));
            }
            propertyChangedHandler = TypedValueChangedForDependence;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, new PropertyChangedEventArgs<string>(value));
            }
        }

        #endregion

        #region ISettingImplementor Members
        public ValueAccess Access
        {
            get { return ValueAccess.ReadWrite; }
        }

        public SettingDynamics Dynamics
        {
            // IsRelevant is listed as dynamic because it follows the enable setting, and
            // IsRelevantChanged is raised when it changes.
            get { return SettingDynamics.Value | SettingDynamics.IsRelevant; }
        }

        public bool CanSetValueAsync
        {
            get { return false; }
        }

        public bool CanSetValueOnline
        {
            get { return true; }
        }

        public void SetValueAsync(string value)
        {
            throw new NotSupportedException("This property is not for this setting.");
        }

        public bool CanCancel
        {
            get { return false; }
        }

        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this setting.");
        }

        public bool IsBusy
        {
            get { return false; }
        }

        #endregion

        #region IDataProcessInputFileSettingImplementor Members

        public bool HasDefaultValue
        {
            get { return true; }
        }

        /// <summary>
        /// Set once in the constructor to the starting file name; later changes to Value do not
        /// alter it.
        /// </summary>
        public string DefaultValue
        {
            get;
            private set;
        }
        #endregion
    }
}
