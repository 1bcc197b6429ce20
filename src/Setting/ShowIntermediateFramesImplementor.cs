using System;
using System.Linq;
using TorleTo.DataProcessing.Setting;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Implements the ShowIntermediateFrames setting.
    /// </summary>
    public class ShowIntermediateFramesImplementor : ICollectionImplementor<Boolean>
    {
        /// <summary>
        /// Only changed through the Value setter, which pushes it to the router; the router's own
        /// flag is never read back here.
        /// </summary>
        private Boolean showIntermediates_;                  // Whether or not to show intermediate frames
        private Boolean relevance_;                          // Whether or not the setting is relevant.
        private DataRouter router_;                          // Data Router for this setting.

        /// <summary>
        /// Occurs when IsRelevant has changed.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<Boolean>> IsRelevantChanged;

        /// <summary>
        /// Occurs when the typed value has changed.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<Boolean>> TypedValueChanged;

        /// <summary>
        /// Occurs when the required dependences for this setting have changed to provide internal linkages.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<bool>> TypedValueChangedForDependence;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ShowIntermediateFramesImplementor"/> class.
        /// </summary>
        public ShowIntermediateFramesImplementor(DataRouter router)
        {
            // The router must not be null; the constructor dereferences its Route right away and
            // throws otherwise.
            router_ = router;

            // Relevance depends on each process's frame flow, so it is recomputed whenever the
            // route's output format changes. Dispose removes this handler.
            router_.Route.OutputFormatChanged += Route_OutputFormatChanged;

            // Determine initial relevance.
            DetermineRelevance();
        }

        /// <summary>
        /// Updates the relevance of the setting. The setting is relevant when a process in the route
        /// does not have a normal frame flow.
        /// </summary>
        private void DetermineRelevance()
        {
            // Save last value which will be needed to see if the value has changed.
            Boolean lastRelevanceValue = relevance_;

            // Default to not being relevant.
            relevance_ = false;

            // Go through all the processes in the route.
            foreach (var process in router_.Route)
            {
                // If this is not a cross section process or it is a cross section process but the area 
                // remaining after cropping (cross section) is normal, relevant.
                // The only type of a different frameflow that we can get changed from cross section processing is 
                // a data extraction which yields random frames in no particular order, hence wouldn't know to 
                // what frame the intermediates are attached too, thus if an extraction is being performed 
                // this setting is not relevant
                if (!(process is CrossSectionWorker) || ((CrossSectionWorker)process).Direction != CrossSectionDirection.None)
                {
                    // If this process does not have a normal data flow, it is relevant.
                    if (process.FrameFlow != FrameFlow.Normal)
                        relevance_ = true;
                    // If we need to break, break.
                    if (relevance_)
                        break;
                }

            }

            // Determine if we need to notify change in relevance.
            if (relevance_ != lastRelevanceValue)
            {
                // The handler is copied to a local so a subscriber removed on another thread
                // between the null check and the call cannot cause a null dereference.
                var handler = IsRelevantChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs<Boolean>(relevance_));
            }
        }

        /// <summary>
        /// Handles changes in formats of dataroutes.
        /// </summary>
        /// <param name="sender">The object that sent the event.</param>
        /// <param name="e">Arguments of the event.</param>
        private void Route_OutputFormatChanged(Object sender, EventArgs e)
        {
            // Determine new relevance due to change.
            DetermineRelevance();
        }

        #region ISettingProcess Members

        /// <summary>
        /// Gets the typed value.
        /// </summary>
        /// <value>The typed value.</value>
        public Boolean Value
        {
            // Starts false, so a new instance shows no intermediates until a caller sets it.
            get { return showIntermediates_; }
            set
            {
                // Setting the same value again raises no events and does not touch the router.
                if (showIntermediates_ != value)
                {
                    showIntermediates_ = value;

                    #region Property change notifier
                    // Listeners are notified before the router is updated, so a handler that reads
                    // the router still sees the old DisplayIntermediates value.
                    PropertyChangeNotifier(value);
                    #endregion

                    // Set display intermediates in the data router.
                    router_.DisplayIntermediates = showIntermediates_;
                }
            }
        }

        /// <summary>
        /// Gets whether or not the setting is relevant to the user.
        /// </summary>
        /// <value><c>true</c> if this instance is relevant; otherwise, <c>false</c>.</value>
        public Boolean IsRelevant
        {
            // Only updated by DetermineRelevance, which runs at construction and on each route
            // output format change.
            get { return relevance_; }
        }

        /// <summary>
        /// Gets the access for the setting.
        /// </summary>
        /// <value>The access.</value>
        public ValueAccess Access
        {
            get { return ValueAccess.ReadWrite; }
        }

        /// <summary>
        /// Gets the dynamics of the setting value.
        /// </summary>
        /// <value><see cref="SettingDynamics.Value"/> | <see cref="SettingDynamics.IsRelevant"/>.</value>
        public SettingDynamics Dynamics
        {
            // Both the value and the relevance can change after creation, matching the two events
            // this class raises.
            get { return SettingDynamics.Value | SettingDynamics.IsRelevant; }
        }

        /// <summary>
        /// Gets whether or not the implementor can set the setting value asynchronously.
        /// </summary>
        /// <value>false</value>
        public Boolean CanSetValueAsync
        {
            get { return false; }
        }

        /// <summary>
        /// Gets whether or not the setting can be set while the parent acquisition is in progress.
        /// </summary>
        /// <value>true.</value>
        public Boolean CanSetValueOnline
        {
            get { return true; }
        }

        /// <summary>
        /// Sets the setting to a particular value asynchronously, if supported.
        /// </summary>
        /// <value>The value to set, if this is a read/write setting [otherwise.]</value>
        /// <exception cref="System.NotSupportedException">
        ///  This setting does not have asynchronous support.
        /// </exception>
        public Boolean SetValueAsync
        {
            set { throw new NotSupportedException("This setting does not have asynchronous support."); }
        }

        /// <summary>
        /// Gets whether or not the setting operation can be canceled.
        /// </summary>
        /// <value>false.</value>
        public Boolean CanCancel
        {
            get { return false; }
        }

        /// <summary>
        /// Cancels the operation of the setting.
        /// </summary>
        /// <exception cref="System.NotSupportedException">
        ///  This setting does not have asynchronous support.
        /// </exception>
        public void Cancel()
        {
            throw new NotSupportedException("This setting does not have asynchronous support.");
        }

        /// <summary>
        /// Gets whether or not the setting is busy or otherwise not able to be read or set.
        /// </summary>
        /// <value>false.</value>
        public Boolean IsBusy
        {
            get { return false; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Unhooks from the route so the route no longer holds this instance alive or calls it
            // after disposal.
            router_.Route.OutputFormatChanged -= Route_OutputFormatChanged;
        }

        #endregion
        // This function ends the set function if the setting has a new value, and allows dependent settings to run accordingly.
        // Marshaled off to its own function for clarity.
        private void PropertyChangeNotifier(Boolean value)
        {
            PropertyChangedEventArgs<Boolean> properyEArgs = new PropertyChangedEventArgs<Boolean>(value);
            // Dependence listeners run before ordinary value listeners, so linked settings are
            // updated before anyone else reacts.
            var handler = TypedValueChangedForDependence;
            if (handler != null)
                handler(this, properyEArgs);

            // Each event gets its own argument object, so one set of listeners never shares an
            // instance with the other.
            PropertyChangedEventArgs<Boolean> property = new PropertyChangedEventArgs<Boolean>(value);
            handler = TypedValueChanged;
            if (handler != null)
                handler(this, property);

        }
    }
}
