/*
 * Holds a boolean enable flag for a cross-section step. On each real change it notifies listeners
 * and then adds the cross-section worker to, or removes it from, the processing route through the
 * route updater. Dependence listeners are told before ordinary value listeners, so settings that
 * derive from this one update first. The capability members come from CrossSectionBase, and
 * asynchronous setting is not supported.
 */
using System;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    internal class CrossSectionEnableCollectionImplementor : CrossSectionBase, ICollectionImplementor<bool>
    {

        private readonly System.Collections.ObjectModel.ReadOnlyCollection<bool> valueCollection_;

        /// <summary>
        /// Starts false, so a first assignment of false changes nothing and triggers no route
        /// update.
        /// </summary>
        private bool enable_;

        private RouteUpdater RouteUpdater_;
        private CrossSectionWorker crossSectionWorker_;

        internal CrossSectionEnableCollectionImplementor(RouteUpdater routeUpdater, CrossSectionWorker crossSectionWorker, System.Collections.ObjectModel.ReadOnlyCollection<bool> value)
        {
            valueCollection_ = value;
            RouteUpdater_ = routeUpdater;
            crossSectionWorker_ = crossSectionWorker;
        }

        public bool Value
        {
            get { return enable_; }
            set 
            {
                // Setting the same value again does nothing: no events are raised and the route is
                // left as it is.
                if (enable_ != value)
                {
                    enable_ = value;
                    // Listeners run before the route changes, so a handler that inspects the route
                    // still sees the previous state.
                    PropertyChangeNotifier(value);
                    RouteUpdater_.UpdateRoute(crossSectionWorker_, value);
                }
            }
        }

        public bool IsRelevant
        {
            get { return true; }
        }


        #region implementations
        #region ICollectionImplementor implementation
        public bool SetValueAsync
        {
            // Writing to this always throws NotSupportedException; only the synchronous Value
            // setter changes the flag.
            set { throw new NotSupportedException("This property is not for this device.");}
        }
        #endregion
        #region Event implementations
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChangedForDependence;

        #endregion

        public void Dispose()
        {
        }
        #endregion
        #region set value logics

        private void PropertyChangeNotifier(bool value)
        {
            var dataForDepence = new PropertyChangedEventArgs<bool>(value);

            // Copying the delegate to a local before the null check keeps a subscriber that
            // removes itself between the check and the call from causing a null call.
            var propertyChangedHandler = TypedValueChangedForDependence;
            if (propertyChangedHandler != null)
            { 
                propertyChangedHandler(this, dataForDepence);
            }

            var data = new PropertyChangedEventArgs<bool>(value);
            propertyChangedHandler = TypedValueChanged;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, data);
            }
        }

        #endregion
    }
}
