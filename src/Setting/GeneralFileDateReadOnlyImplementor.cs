using System;
using System.Linq;
using System.IO;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Class for implementing a read only Value storage for general producer chains. The Value is holding a time tag of an external file.
    /// For any change of the value file change event will be raised regarding that file. Also usable as a dependent Setting, because the
    /// mode of this read only Setting could force to See file date in relevant mode.
    /// </summary>
    internal class GeneralFileDateReadOnlyImplementor : IReadOnlyImplementor<DateTimeOffset>
    {
        private EventHandler<PropertyChangedEventArgs<bool>> isRelevantChanged_;
        private bool cachedIsRelevant_;

        private StringSetting baseFileName_;
        private string currentFilePath_;

        private Setting<bool> enabledSetting_;
        private bool enabledSettingValue_;

        private bool disposed_;

        private readonly object locker_ = new object();
        private DateTimeOffset localDate_ = DateTimeOffset.MinValue;

        private FileDateMonitor fileDateMonitor_;

        /// <summary>
        /// Create new read only Value storage for time stamp of external chosen file.
        /// </summary>
        /// <param name="baseFileName">String Setting that holds the path of file to monitor the date change.</param>
        /// <param name="enabledSetting">Bool Setting that typically reflects the corresponding enables Setting.</param>
        public GeneralFileDateReadOnlyImplementor(StringSetting baseFileName, Setting<bool> enabledSetting)
        {
            fileDateMonitor_ = new FileDateMonitor();

            baseFileName_ = baseFileName;
            currentFilePath_ = baseFileName_.Value;

            enabledSetting_ = enabledSetting;
            enabledSettingValue_ = enabledSetting_.Value;

            // IsRelevant requires the file to exist and the enabling setting to be true.
            cachedIsRelevant_ = File.Exists(currentFilePath_) && enabledSettingValue_;

            if (File.Exists(currentFilePath_))
            {
                // Local last-write time, converted with the local offset. It stays MinValue while
                // the file is missing.
                localDate_ = (DateTimeOffset)File.GetLastWriteTime(currentFilePath_);
            }

            baseFileName_.TypedValueChangedForDependence += new EventHandler<PropertyChangedEventArgs<string>>(OnBaseFileNameChangedForDependence);
            enabledSetting_.TypedValueChangedForDependence += new EventHandler<PropertyChangedEventArgs<bool>>(OnChooserSetting_TypedValueChangedForDependence);

            disposed_ = false;

            fileDateMonitor_.FileDateChanged += FileDateChanged;
            // Monitoring is switched off by passing null whenever the enabling setting is false.
            fileDateMonitor_.FileToMonitor = enabledSettingValue_ ? currentFilePath_ : null; 
        }

        /// <summary>
        /// A null date from the monitor is stored as MinValue and is always raised, even if
        /// MinValue was already stored.
        /// </summary>
        void FileDateChanged(object sender, PropertyChangedEventArgs<DateTimeOffset?> e)
        {
            bool loc_valueChanged = false;
            DateTimeOffset raise_value = DateTimeOffset.MinValue;

            //Filter identical or null dates
            lock (locker_)
            {
                DateTimeOffset tempDate = localDate_;

                if (!e.Value.HasValue || tempDate != e.Value.Value)
                {
                    localDate_ = e.Value.HasValue ? e.Value.Value : DateTimeOffset.MinValue;
                    loc_valueChanged = true;
                    raise_value = localDate_;
                }
            }

            // Events are raised outside the lock so handlers cannot deadlock against locker_.
            if (loc_valueChanged)
            {
                RaiseValueChangedEvent(raise_value);
                CheckRelevance();
            }
        }

        /// <summary>
        /// Method which tests for potential IsRelevant chanes and raise events.
        /// Needed for all operation mode changes.
        /// </summary>
        private void CheckRelevance()
        {
            bool loc_reLevantChanged = false;
            // IsRelevant checks the file system, so it is evaluated before taking the lock and
            // only the compare-and-store is locked.
            bool loc_isRelevant = IsRelevant;

            lock (locker_)
            {
                if (cachedIsRelevant_ != loc_isRelevant)
                {
                    cachedIsRelevant_ = loc_isRelevant;
                    loc_reLevantChanged = true;
                }
            }

            if (loc_reLevantChanged)
            {
                RaiseIsRelevant(loc_isRelevant);
            }
        }

        /// <summary>
        /// Handles channges in Setting used for enabling / disabling the read only behaviour of the implementation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnChooserSetting_TypedValueChangedForDependence(object sender, PropertyChangedEventArgs<bool> e)
        {
            enabledSettingValue_ = e.Value;

            // Relevance is rechecked before the monitor is retargeted, so listeners see the new
            // enabled state first.
            CheckRelevance();

            fileDateMonitor_.FileToMonitor = enabledSettingValue_ ? currentFilePath_ : null;
        }

        /// <summary>
        /// Method for handling changes of base file name Setting holding the path of external file to take time tag from.
        /// </summary>
        /// <param name="sender">Ignored.</param>
        /// <param name="e">The new value to process.</param>
        void OnBaseFileNameChangedForDependence(object sender, PropertyChangedEventArgs<string> e)
        {
            // The new path only takes effect in the monitor if the setting is enabled. The date
            // itself is refreshed either way.
            currentFilePath_ = e.Value;
            fileDateMonitor_.FileToMonitor = enabledSettingValue_ ? currentFilePath_ :null;
            
            RefreshDateValue();
        }

        private void RaiseValueChangedEvent(DateTimeOffset updateValue)
        {
            var eh = ValueChanged;

            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs<DateTimeOffset>(updateValue));
            }
        }

        private void RaiseIsRelevant(bool isRelevant)
        {
            var eh = isRelevantChanged_;

            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs<bool>(isRelevant));
            }
        }

        private void Close()
        {
            fileDateMonitor_.FileDateChanged -= FileDateChanged;
            fileDateMonitor_.Dispose();

            // A new delegate over the same target and method compares equal, so this removes the
            // handler added in the constructor.
            enabledSetting_.TypedValueChangedForDependence -= new EventHandler<PropertyChangedEventArgs<bool>>(OnChooserSetting_TypedValueChangedForDependence);
            baseFileName_.TypedValueChangedForDependence -= new EventHandler<PropertyChangedEventArgs<string>>(OnBaseFileNameChangedForDependence);
        }

        #region IReadOnlyImplementor<DateTimeOffset> Members

        public DateTimeOffset Value
        {
            get 
            {
                if (!disposed_)
                {
                    lock (locker_)
                    {
                        return localDate_;
                    }
                }
                else
                {
                    throw new ObjectDisposedException("Data processing setting disposed.");
                }
            }
        }

        /// <summary>
        /// Method for updating the date value. Only needed of the timestamp is requested accurate without the
        /// occurance of an event indicating a file was changed.
        /// </summary>
        public void RefreshDateValue()
        {
            bool loc_valueChanged = false;
            DateTimeOffset raise_value = DateTimeOffset.MinValue;

            DateTimeOffset tempDate;

            lock (locker_)
            {
                tempDate = localDate_;

                if (File.Exists(currentFilePath_))
                {
                    localDate_ = (DateTimeOffset)File.GetLastWriteTime(currentFilePath_);
                }
                else
                {
                    localDate_ = DateTimeOffset.MinValue;
                }

                // A missing file becomes MinValue, so deleting the file raises a change back to
                // MinValue.
                if (localDate_.CompareTo(tempDate) != 0)
                {
                    loc_valueChanged = true;
                    raise_value = localDate_;
                }
            }

            if (loc_valueChanged)
            {
                RaiseValueChangedEvent(raise_value);
            }

            // No matter if the date has changed in every case re-check relevance (to avoid to much lock effort)
            CheckRelevance();
        }

        public bool IsRelevant
        {
            get 
            {
                if (!disposed_)
                {
                    return File.Exists(currentFilePath_) && enabledSettingValue_;
                }
                else
                {
                    throw new ObjectDisposedException("Data processing setting disposed.");
                }
            }
        }

        public event EventHandler<PropertyChangedEventArgs<DateTimeOffset>> ValueChanged;

        /// <summary>
        /// Subscription is locked because relevance events may be raised from the monitor's thread.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged
        {
            add
            {
                lock (locker_)
                {
                    isRelevantChanged_ += value;
                }
            }
            remove
            {
                lock (locker_)
                {
                    isRelevantChanged_ -= value;
                }
            }
        }

        public ValueAccess Access
        {
            get 
            {
                if (!disposed_)
                {
                    return ValueAccess.ReadOnly;
                }
                else
                {
                    throw new ObjectDisposedException("Data processing setting disposed.");
                }
            }
        }

        public SettingDynamics Dynamics
        {
            get 
            {
                if (!disposed_)
                {
                    return SettingDynamics.Value | SettingDynamics.IsRelevant;
                }
                else
                {
                    throw new ObjectDisposedException("Data processing setting disposed.");
                }
            }
        }

        #endregion


        /// <summary>
        /// Event for type safe value dependencies. The setting instance sends dependency events after internal processing.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<DateTimeOffset>> TypedValueChangedForDependence;

        /// <summary>
        /// Event thrown after the Setting has been frozen or unfrozen.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<bool>> IsFrozenChanged;


        #region IDisposable Members

        /// <summary>
        /// Close runs only on the first call. Later calls only set the flag again, after which the
        /// members throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            //Clean up only if this is the first call
            if (!disposed_)
            {
                Close();
            }

            //make double dispose safe
            disposed_ = true;
        }

        #endregion
    }
}
