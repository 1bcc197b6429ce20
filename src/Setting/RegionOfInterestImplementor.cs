/*
 * Holds a region-of-interest collection as a setting value with fixed capabilities: always
 * relevant, read-write, not settable asynchronously or online and not cancellable, with
 * SetValueAsync and Cancel throwing NotSupportedException. Assigning a value that is not Equal to
 * the current one stores it, asks the optional updater to update, and raises both value-changed
 * events.
 */
using System;

using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    internal class RegionOfInterestImplementor : IRegionOfInterestImplementor
    {
        readonly RouteFormatUpdater updater_;

        RegionOfInterestCollection regions_;

        public RegionOfInterestImplementor(RegionOfInterestCollection regions
            , RouteFormatUpdater updater = null)
        {
            regions_ = regions;
            updater_ = updater;
        }

        /// <summary>
        /// Never raised in this class, since IsRelevant is always true.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        public RegionOfInterestCollection Value
        {
            get { return regions_; }

            set
            {
                // An equal value changes nothing and raises no event; the comparison calls Equals
                // on the current collection.
                if (!regions_.Equals(value))
                {
                    regions_ = value;

                    if (updater_ != null)
                    {
                        // The updater runs before either event, so handlers are called only after
                        // TryUpdate returns.
                        updater_.TryUpdate();
                    }

                    RaiseValueChanged();
                }
            }
        }

        public event EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> TypedValueChanged;

        public event EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> TypedValueChangedForDependence;

        public bool IsRelevant
        {
            get { return true; }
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

        public bool SetValueAsync
        {
            set
            {
                throw new NotSupportedException("This property is not for this device.");
            }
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

        public void Dispose()
        {
        }

        /// <summary>
        /// Each event receives its own args holding the stored collection, and each delegate is
        /// copied to a local before the null check.
        /// </summary>
        private void RaiseValueChanged()
        {
            EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> temp = TypedValueChanged;
            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs<RegionOfInterestCollection>(regions_));
            }

            temp = TypedValueChangedForDependence;
            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs<RegionOfInterestCollection>(regions_));
            }
        }
    }
}
