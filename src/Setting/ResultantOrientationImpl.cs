/*
 * Holds an image orientation as a setting value that is always relevant, read-write and set only
 * synchronously. Assigning Value stores it, then raises the dependence event before the ordinary
 * change event. Asynchronous setting, online setting and cancellation are reported as unavailable,
 * and their members throw.
 */
using System;

using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;
using TorleTo.SupportServices.Extensions;

namespace TorleTo.DataProcessing.Setting
{
	public class ResultantOrientationImpl : ICollectionImplementor<ImageOrientation>
	{
        private ImageOrientation value_;

        public event System.EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;
        public event System.EventHandler<PropertyChangedEventArgs<ImageOrientation>> TypedValueChanged;
        public event System.EventHandler<PropertyChangedEventArgs<ImageOrientation>> TypedValueChangedForDependence;

        public ImageOrientation Value
        {
            get
            {
                return value_;
            }
            // With no equality check, each assignment raises both events even when the orientation
            // is unchanged, and dependence listeners run first with the new value already stored.
            set
            {
                value_ = value;
                TypedValueChangedForDependence.IfExists(a => a(this, new PropertyChangedEventArgs<ImageOrientation>(value)));
                TypedValueChanged.IfExists(a => a(this, new PropertyChangedEventArgs<ImageOrientation>(value)));
            }
        }

        public bool IsRelevant { get { return true; } }
        public ValueAccess Access { get { return ValueAccess.ReadWrite; } }
        public SettingDynamics Dynamics { get { return SettingDynamics.Value; } }

        /// <summary>
        /// These false flags match SetValueAsync and Cancel, which throw NotSupportedException.
        /// </summary>
        public bool CanSetValueAsync { get { return false; } }
        public bool CanSetValueOnline { get { return false; } }
        public ImageOrientation SetValueAsync { set { throw new NotSupportedException("This property is not for this device."); } }

        public bool CanCancel { get { return false; } }
        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this device.");
        }

        public bool IsBusy { get { return false; } }

        public void Dispose() { }
	}
}
