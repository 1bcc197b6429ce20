/*
 * Holds the normalization mode of intensity calibration and pushes each new mode into the
 * calibration process. Its relevance mirrors the intensity calibration enable setting: IsRelevant
 * reads that setting's value, and three of the setting's events are all forwarded as
 * IsRelevantChanged carrying the same boolean. A real change of Value updates the process and then
 * raises the dependence and value events.
 */
using System;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    internal class NormalizeDataCollectionImplementor : ICollectionImplementor<IntensityCalibrationNormalization>

    {
        private CollectionSetting<bool> intensityCalibrationEnabled_;
        private IntensityCalibrationProcess intensityCalibrationProcess_;

        public NormalizeDataCollectionImplementor(CollectionSetting<bool> intensityCalibrationEnabled, IntensityCalibrationProcess intensityCalibrationProcess)
        {
            intensityCalibrationEnabled_ = intensityCalibrationEnabled;
            intensityCalibrationProcess_ = intensityCalibrationProcess;
            // Each of the three handlers re-raises IsRelevantChanged, so one change of the enable
            // setting that fires more than one of these events reaches subscribers once per event
            // fired.
            intensityCalibrationEnabled_.IsRelevantChanged += intensityCalibrationEnabled__IsRelevantChanged;
            intensityCalibrationEnabled_.TypedValueChangedForDependence += intensityCalibrationEnabled__TypedValueChangedForDependence;
            intensityCalibrationEnabled_.ValueChanged += intensityCalibrationEnabled__ValueChanged;
        }

        public void Dispose()
        {
            // Removes the same three handlers; until Dispose runs, the enable setting keeps this
            // object referenced and keeps forwarding.
            intensityCalibrationEnabled_.IsRelevantChanged -= intensityCalibrationEnabled__IsRelevantChanged;
            intensityCalibrationEnabled_.TypedValueChangedForDependence -= intensityCalibrationEnabled__TypedValueChangedForDependence;
            intensityCalibrationEnabled_.ValueChanged -= intensityCalibrationEnabled__ValueChanged;
        }

        private void intensityCalibrationEnabled__IsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            var handler = IsRelevantChanged;
            if (handler != null)
            {
                // Passes on the sender received from the enable setting instead of this object.
                handler(sender, new PropertyChangedEventArgs<bool>(e.Value));
            }
        }

        private void intensityCalibrationEnabled__TypedValueChangedForDependence(object sender, PropertyChangedEventArgs<bool> e)
        {
            var handler = IsRelevantChanged;
            if (handler != null)
            {
                // The forwarded value is the enable flag itself, which equals the relevance
                // because IsRelevant returns that flag.
                handler(sender, new PropertyChangedEventArgs<bool>(e.Value));
            }
        }

        private void intensityCalibrationEnabled__ValueChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            var handler = IsRelevantChanged;
            if (handler != null)
            {
                handler(sender, new PropertyChangedEventArgs<bool>(e.Value));
            }
        }

        #region implementations

        #region ICollectionImplementor implementation

        private IntensityCalibrationNormalization normalizeData;
        public IntensityCalibrationNormalization Value
        {
            get { return normalizeData; }
            set
            {
                // Assigning the current mode again does nothing: the process keeps its
                // normalization and no events are raised.
                if(normalizeData != value)
                {
                    
                    normalizeData = value;
                    // The process is updated before listeners run, so handlers that query the
                    // process already see the new mode.
                    intensityCalibrationProcess_.Normalization = normalizeData;
                    PropertyChangeNotifier(value);
                }
            }
        }

        public bool IsRelevant
        {
            get { return intensityCalibrationEnabled_.Value; }
        }


        public ValueAccess Access
        {
            get { return ValueAccess.ReadWrite; }
        }

        public SettingDynamics Dynamics
        {
            get { return SettingDynamics.Value | SettingDynamics.IsRelevant; }
        }

        public bool CanSetValueAsync
        {
            get { return false; }
        }

        public bool CanSetValueOnline
        {
            get { return false; }
        }

        public IntensityCalibrationNormalization SetValueAsync
        {
            // Writing to this always throws NotSupportedException; the mode can change only
            // through the Value setter.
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

        #region event implementations

        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        public event EventHandler<PropertyChangedEventArgs<IntensityCalibrationNormalization>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<IntensityCalibrationNormalization>> TypedValueChangedForDependence;
        #endregion

        #endregion
        #region set value logics

        private void PropertyChangeNotifier(IntensityCalibrationNormalization value)
        {
            var propertyChangedHandler = TypedValueChangedForDependence;
            // A single event args object is created and passed to both events, with dependence
            // listeners called first.
            var data = new PropertyChangedEventArgs<IntensityCalibrationNormalization>(value);

            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, data);
            }

            propertyChangedHandler = TypedValueChanged;
            if (propertyChangedHandler != null)
            {
                propertyChangedHandler(this, data);
            }
        }
        #endregion
    }
}
