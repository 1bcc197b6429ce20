/*
 * Exposes the pixel format of a data route's output frame format as a read-only setting value. The
 * constructor subscribes to the route's OutputFormatChanged event and seeds the cached value when
 * a frame format already exists; otherwise the value stays Monochrome. Each route notification
 * goes through the private setter, which raises ValueChanged and then
 * TypedValueChangedForDependence only when the format actually differs. After Dispose, the getters
 * throw ObjectDisposedException and the route subscription is removed.
 */
using System;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
	internal class PixelDataFormatImplementor : IReadOnlyImplementor<PixelDataFormat>
	{
		private DataRoute dataRoute_;

		internal PixelDataFormatImplementor(DataRoute dataRoute)
		{
			if (dataRoute == null) { throw new ArgumentNullException("PixelDataFormatImplementor - dataRoute"); }
			this.dataRoute_ = dataRoute;
			this.dataRoute_.OutputFormatChanged += DataRouteOutputFormatChanged;

			// OutputFormat or FrameFormat may be null at construction; the Monochrome default from
			// the field initializer then remains.
			if (null != dataRoute.OutputFormat && dataRoute.OutputFormat.FrameFormat != null)
			{
				pixelDataFormat_ = dataRoute.OutputFormat.FrameFormat.PixelFormat;
			}
		}

		private void DataRouteOutputFormatChanged(object sender, EventArgs e)
		{
			// A sender that is not a DataRoute is ignored; the new format is read from the sender,
			// not from the stored route.
			DataRoute dataRoute = sender as DataRoute;
			if (dataRoute != null)
			{
				Value = dataRoute.OutputFormat.FrameFormat.PixelFormat;
			}
		}

		public PixelDataFormat Value
		{
			get
			{
				CheckDisposing();
				return pixelDataFormat_;
			}
			private set
			{
				CheckDisposing();
				// Equal formats raise nothing, so repeated notifications carrying the same format
				// fire no events.
				if (pixelDataFormat_ != value)
				{
					pixelDataFormat_ = value;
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
		public PixelDataFormat SetValueAsync
		{
			set
			{
				throw new NotSupportedException("This property is not for this device.");
			}
		}
		public void Dispose()
		{
			// The flag is set before unhooking, so the getters reject calls from this point on.
			disposed_ = true;
			this.dataRoute_.OutputFormatChanged -= DataRouteOutputFormatChanged;
		}
		private void CheckDisposing()
		{
			if (disposed_) { throw new ObjectDisposedException("Data Pocessing setting disposed."); }
		}
		public event EventHandler<PropertyChangedEventArgs<PixelDataFormat>> ValueChanged;
		public event EventHandler<PropertyChangedEventArgs<PixelDataFormat>> TypedValueChangedForDependence;
		public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

		/// <summary>
		/// Returned until the route reports a frame format.
		/// </summary>
		private PixelDataFormat pixelDataFormat_ = PixelDataFormat.Monochrome;
		private bool disposed_;
		private void RaiseValueChangedEvent()
		{
			EventHandler<PropertyChangedEventArgs<PixelDataFormat>> handler = ValueChanged;
			if (handler != null) { handler(this, new PropertyChangedEventArgs<PixelDataFormat>(pixelDataFormat_)); }
			EventHandler<PropertyChangedEventArgs<PixelDataFormat>> dependencyHandler = TypedValueChangedForDependence;
			if (dependencyHandler != null)
			{
				dependencyHandler(this, new PropertyChangedEventArgs<PixelDataFormat>(pixelDataFormat_));
			}
		}
	}
}
