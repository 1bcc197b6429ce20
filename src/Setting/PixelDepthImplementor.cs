/*
 * Exposes the bit depth of a data route's output pixels as a read-only integer setting. The
 * constructor computes the depth from the route's current output format and subscribes to
 * OutputFormatChanged, which recomputes it. A changed value raises ValueChanged and
 * TypedValueChangedForDependence. Dispose marks the object disposed and unsubscribes, after which
 * the checked members throw ObjectDisposedException.
 */
using System;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    internal class PixelDepthImplementor : IReadOnlyImplementor<int>
    {
        private DataRoute dataRoute_;
        private int pixelsSize_;

        private bool disposed_;

        public event EventHandler<PropertyChangedEventArgs<int>> ValueChanged;
        public event EventHandler<PropertyChangedEventArgs<int>> TypedValueChangedForDependence;
        public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        public PixelDepthImplementor(DataRoute dataRoute)
        {
            if (dataRoute == null)
            {
                throw new ArgumentNullException("PixelDepthFormatImplementor - dataRoute");
            }

            dataRoute_ = dataRoute;
            dataRoute.OutputFormatChanged += DataRouteOutputFormatChanged;
            // If the route has no output or frame format yet, Value keeps its default of 0 until
            // the first format change.
            if (dataRoute.OutputFormat != null && dataRoute.OutputFormat.FrameFormat != null)
            {
                // The pixel format's Size is multiplied by 8, so a Size of 2 gives a depth of 16.
                // No handlers can be attached during the constructor, so this first change
                // notifies no one.
                Value = PixelDataFormatInfo.Get(dataRoute.OutputFormat.FrameFormat.PixelFormat).Size * 8;
            }
        }

        private void DataRouteOutputFormatChanged(object sender, EventArgs e)
        {
            DataRoute dataRoute = sender as DataRoute;
            if (dataRoute != null)
            {
                // The depth is read from the stored route rather than from sender; the sender test
                // only decides whether to recompute.
                Value = PixelDataFormatInfo.Get(dataRoute_.OutputFormat.FrameFormat.PixelFormat).Size * 8;
            }
        }

        public int Value
        {
            get
            {
                CheckDisposing();
                return pixelsSize_;
            }
            private set
            {
                CheckDisposing();
                // Events fire only when the depth actually changes, so repeated format changes
                // with the same pixel size stay silent.
                if (pixelsSize_ != value)
                {
                    pixelsSize_ = value;
                    RaiseValueChangedEvent();
                }
            }
        }
        public bool IsRelevant
        {
            get
            {
                CheckDisposing();
                return true;
            }
        }
        public ValueAccess Access
        {
            get
            {
                CheckDisposing();
                return ValueAccess.ReadOnly;
            }
        }
        public SettingDynamics Dynamics
        {
            get
            {
                CheckDisposing();
                return SettingDynamics.Value;
            }
        }
        public bool CanSetValueAsync
        {
            get
            {
                CheckDisposing();
                return false;
            }
        }
        public bool CanCancel
        {
            get
            {
                CheckDisposing();
                return false;
            }
        }
        /// <summary>
        /// Cancel and SetValueAsync always throw, which matches CanCancel and CanSetValueAsync
        /// returning false.
        /// </summary>
        public void Cancel()
        {
            throw new NotSupportedException("This property is not for this device.");
        }
        public bool IsBusy
        {
            get
            {
                CheckDisposing();
                return false;
            }
        }
        public int SetValueAsync
        {
            set
            {
                throw new NotSupportedException("This property is not for this device.");
            }
        }

        public void Dispose()
        {
            disposed_ = true;
            dataRoute_.OutputFormatChanged -= DataRouteOutputFormatChanged;
        }

        /// <summary>
        /// There is nothing to refresh, because OutputFormatChanged pushes the value in.
        /// </summary>
        public void Refresh()
        {
            // no-op.
        }
        #region private method
        private void CheckDisposing()
        {
            if (disposed_)
            {
                throw new ObjectDisposedException("Data Pocessing setting disposed.");
            }
        }
        /// <summary>
        /// Both events carry the new depth; ValueChanged is raised first, then
        /// TypedValueChangedForDependence.
        /// </summary>
        private void RaiseValueChangedEvent()
        {
            EventHandler<PropertyChangedEventArgs<int>> eventHandler = ValueChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs<int>(pixelsSize_));
            }

            eventHandler = TypedValueChangedForDependence;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs<int>(pixelsSize_));
            }
        }
        #endregion
    }
}
