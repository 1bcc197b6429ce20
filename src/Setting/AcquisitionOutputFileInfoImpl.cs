using System;
using System.Linq;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
	/// <summary>
	/// This class is used to support to make Acquisition output file information on object information. Output file path can be defined in object information.
	/// </summary>
	internal class AcquisitionOutputFileInfoImpl : IStringImplementor
	{
		/// <summary>
		/// This constructor is used to create an Acquisition output file information setting
		/// </summary>
		/// <param name="enable">To check whether this information is used or not. It depends on correction method to use or not.</param>
		/// <param name="enableSetting">To check to make this information as a file. If user doesn't want to make this information to be a file we need this setting.</param>
		/// <param name="constraintManager">Constraint Manager contains max string length of file path and so on.</param>
		/// <param name="resultantWorker">Data Worker, which is to make and close the file.</param>
		/// <param name="updater">Route information update. It comes from user ui setting or objects. If user input the path or object file exports path this structure manage the object. </param>
		/// <param name="width">Width setting from Resulatnt common</param>
		/// <param name="height">Height setting from Resultant common</param>
		internal AcquisitionOutputFileInfoImpl(RouteUpdater updater, ResultantWorker resultantWorker
			, ConstraintManager<StringConstraint, string> constraintManager, CollectionSetting<bool> enable
			, CollectionSetting<bool> enableSetting, Setting<int> width, Setting<int> height)
		{

			// Value validation relies on the constraint manager, so a missing one fails at
			// construction instead of on first set.
			if (constraintManager == null) { throw new ArgumentNullException("constraintManager is null"); }
			constraintManager_ = constraintManager;

			CorrectionEnable_ = enable;
			// Both flags feed IsRelevant, so a value change in either one triggers the
			// recomputation.
			CorrectionEnable_.TypedValueChangedForDependence += OnRelevantChanged;

			EnableSetting_ = enableSetting;
			EnableSetting_.TypedValueChangedForDependence += OnRelevantChanged;
			cachedIsRelevant_ = IsRelevant;

			DataWorker_ = resultantWorker;
			RouteUpdater_ = updater;

			Width_ = width;
			// Image size changes are passed straight on to the file writer so it keeps the current
			// frame dimensions.
			Width_.TypedValueChangedForDependence += WidthTypedValueChangedForDependence;
			Height_ = height;
			Height_.TypedValueChangedForDependence += HeightTypedValueChangedForDependence;
		}
		private void HeightTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<int> e)
		{
			((ResultantWorker)(object)DataWorker_).Height = e.Value;
		}
		private void WidthTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<int> e)
		{
			((ResultantWorker)(object)DataWorker_).Width = e.Value;
		}

		public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChanged;
		public event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence;
		public event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

		public string Value
		{
			get
			{
				return ResultantFilename_;
			}
			set
			{
				// A value failing the loosest constraint can never be valid and throws; one
				// failing only the tightest constraint is stored only when dependent errors are
				// allowed.
				if (!constraintManager_.LoosestErrorConstraint.IsValid(value))
				{
					throw new InvalidOperationException("ValidationResult::Set Value is not valid..");
				}
				else
				{
					// Setting the same name again does nothing and raises no events.
					if ((constraintManager_.TightestErrorConstraint.IsValid(value) || constraintManager_.CanFailDependentError) && ResultantFilename_ != value)
					{
						// The writer receives the new name before the field and the events change,
						// so handlers already see the writer updated.
						OnValueChanged(value);
						ResultantFilename_ = value;
						EventHandler<PropertyChangedEventArgs<string>> handler = TypedValueChangedForDependence;
						if (handler != null) { handler(this, new PropertyChangedEventArgs<string>(value)); }
						handler = TypedValueChanged;
						if (handler != null) { handler(this, new PropertyChangedEventArgs<string>(value)); }
					}
				}
			}
		}
		public bool IsRelevant
		{
			get
			{
				// Relevant only when both the correction and the enable flags are true.
				return (CorrectionEnable_.Value) && (EnableSetting_.Value);
			}
		}
		public ValueAccess Access
		{
			get
			{
				return ValueAccess.ReadWrite;
			}
		}
		public SettingDynamics Dynamics
		{
			get
			{
				return SettingDynamics.Value | SettingDynamics.IsRelevant;
			}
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

		public bool CanCancel { get { return false; } }

		public void Cancel()
		{
			throw new NotSupportedException("This property is not for this setting.");
		}

		public bool IsBusy { get { return false; } }

		private CollectionSetting<bool> CorrectionEnable_;
		private CollectionSetting<bool> EnableSetting_;
		private RouteUpdater RouteUpdater_;
		private DataWorkerAsync DataWorker_;
		private string ResultantFilename_;
		private Setting<int> Width_;
		private Setting<int> Height_;
		private ConstraintManager<StringConstraint, string> constraintManager_;
		/// <summary>
		/// This variable has the information that output file information has to be use or not on current condition.
		/// </summary>
		private bool cachedIsRelevant_;
		/// <summary>
		/// This variable is to locking this object.
		/// </summary>
		private readonly object locker_ = new object();

		private void OnRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
		{
			OnRelevantEnableAndCorrection(e);
		}
		private void OnRelevantEnableAndCorrection(PropertyChangedEventArgs<bool> e)
		{
			bool IsRelevant = (CorrectionEnable_.Value && EnableSetting_.Value);
			// Events fire only when the combined relevance really changes, not on every source
			// notification.
			if (IsRelevant == cachedIsRelevant_)
			{
				return;
			}
			cachedIsRelevant_ = IsRelevant;
			EventHandler<PropertyChangedEventArgs<bool>> handler = IsRelevantChanged;
			if (handler != null)
			{
				lock (locker_)
				{
					handler(this, new PropertyChangedEventArgs<bool>(cachedIsRelevant_));
				}
			}
			ResultantWorker resultantWorker = (object)DataWorker_ as ResultantWorker;
			// The writer must be a ResultantWorker; any other type makes the relevance update
			// throw.
			if (resultantWorker == null) { throw new InvalidCastException("AcquisitionOutputFileImpl::DataWorker is incorrect"); }

			resultantWorker.IsRelevant = IsRelevant;
		}
		public void Dispose()
		{
			CorrectionEnable_.TypedValueChangedForDependence -= OnRelevantChanged;
			EnableSetting_.TypedValueChangedForDependence -= OnRelevantChanged;
			Width_.TypedValueChangedForDependence -= WidthTypedValueChangedForDependence;
			Height_.TypedValueChangedForDependence -= HeightTypedValueChangedForDependence;
		}
		private void OnValueChanged(string value)
		{
			ResultantWorker resultantWorker = (object)DataWorker_ as ResultantWorker;
			if (resultantWorker == null) { throw new InvalidCastException("AcquisitionOutputFileImpl::DataWorker is incorrect"); }

			resultantWorker.FileName = value;
		}
	}
}
