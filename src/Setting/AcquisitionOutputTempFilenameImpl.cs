/*
 * Connects the temporary output file name setting to a ResultantWorker and reports whether that
 * setting is relevant. A new value is pushed to the worker, stored, and then announced. Relevance
 * depends on the stored name and on two boolean settings. The constructor subscribes to those
 * settings' dependence events and Dispose unsubscribes, so every change in either setting
 * re-evaluates relevance.
 */
using System;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
	/// <summary>
	/// This class ties the temporary output file name setting to the data worker.
	/// </summary>
	class AcquisitionOutputTempFilenameImpl : IStringImplementor
	{
		// backing member for AcquisitionOutputTempFile
		private string TempFilename_;
		
		/// <summary>
		/// Holds the last relevance value that was reported. It starts false, so the first
		/// evaluation that gives true raises IsRelevantChanged, while one that gives false stays
		/// silent.
		/// </summary>
		private bool cachedIsRelevant_ = false;

		private CollectionSetting<bool> CorrectionEnable_;
		private CollectionSetting<bool> EnableSetting_;
		private DataWorkerAsync DataWorker_;

		internal AcquisitionOutputTempFilenameImpl(ResultantWorker resultantWorker, CollectionSetting<bool> correctionEnable, CollectionSetting<bool> enableSetting)
		{
			DataWorker_ = resultantWorker;
			CorrectionEnable_ = correctionEnable;
			CorrectionEnable_.TypedValueChangedForDependence += OnRelevantChanged;
			EnableSetting_ = enableSetting;
			EnableSetting_.TypedValueChangedForDependence += OnRelevantChanged;
		}

		public void Dispose()
		{
			CorrectionEnable_.TypedValueChangedForDependence -= OnRelevantChanged;
			EnableSetting_.TypedValueChangedForDependence -= OnRelevantChanged;
		}

		#region Implement VT_UKYES_TypedImplementation

		public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChanged;

		public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence;

		public string Value
		{
			get
			{
				return TempFilename_;
			}

			// Order matters. The worker is updated first, and it throws if it is not a
			// ResultantWorker before anything is stored. Relevance is then re-evaluated against
			// the new name, and only after that are the dependence and ordinary change events
			// raised.
			set
			{
				OnValueChanged(value);
				TempFilename_ = value;
				OnRelevantEnableAndCorrection(null);
				if (TypedValueChangedForDependence != null)
				{
					TypedValueChangedForDependence(this, new PropertyChangedEventArgs<string>(value));
				}
				if (TypedValueChanged != null)
				{
					TypedValueChanged( this, new PropertyChangedEventArgs<string>(value) );
				}
			}
		}

		public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

		public bool IsRelevant
		{
			get
			{
				// True only when no name is set and both settings are enabled. For example, with
				// the name "a.tmp" the result is false whatever the settings are.
				return string.IsNullOrEmpty(TempFilename_) && (CorrectionEnable_.Value && EnableSetting_.Value);
			}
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
		  get { return true; }
		}
		
		/// <summary>
		/// Setting the value asynchronously is not supported, which matches CanSetValueAsync
		/// returning false.
		/// </summary>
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
		
		private void OnRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
		{
			OnRelevantEnableAndCorrection( e);
		}
		
		private void OnRelevantEnableAndCorrection(PropertyChangedEventArgs<bool> e)
		{
			// Both settings and the Value setter call this method, so comparing against the cached
			// value keeps IsRelevantChanged to one event for each real change.
			bool curRelevant = IsRelevant;

			// Have to track relevant because event will come from different members
			if (cachedIsRelevant_ == IsRelevant)
			{
				return;
			}

			cachedIsRelevant_ = curRelevant;
			
			if (IsRelevantChanged != null)
			{
				IsRelevantChanged(this, new PropertyChangedEventArgs<bool>(curRelevant));
			}
		}

		private void OnValueChanged(string value)
		{
			// DataWorker_ is typed as DataWorkerAsync, so the cast back to ResultantWorker is
			// needed to reach TempFileName.
			ResultantWorker worker = DataWorker_ as ResultantWorker;
			if (worker == null)
			{
				throw new InvalidCastException( "AcquisitionOutputFileImpl::DataWorker is incorrect");
			}
			worker.TempFileName = value;
		}
	}
}
