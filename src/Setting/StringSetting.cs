/*
 * Adapts an IStringImplementor and a string constraint manager to the ReadWriteSetting<string>
 * base, forwarding value, relevance, access and dynamics reads and writes straight to the
 * implementor. Each public event keeps its own delegate field and hooks its upstream source
 * lazily: it subscribes when the first handler is added and unsubscribes when the last one is
 * removed, under locker_. Forwarded notifications reach this class's subscribers first, with this
 * setting as sender, and then the base class through its Fire methods. The ListenersPresent
 * overrides report whether the base class needs upstream events, and their flags stop the upstream
 * handler from being attached twice.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
	/// <summary>
	///  This class is to implement "String" setting.
	/// </summary>
	public class StringSetting : ReadWriteSetting<string>
	{
		/// <param name="name">setting name</param>
		/// <param name="implementor">getter/setter interface</param>
		/// <param name="constraintManager">String setting Constraint manager</param>
		internal StringSetting(string name, IStringImplementor implementor, ConstraintManager<StringConstraint, string> constraintManager)
			: base(name)
		{
			implementor_ = implementor;
			// The constraint accessors and the constraint event forwarding use this manager
			// without further null checks.
			if (constraintManager == null) { throw new ArgumentNullException("constraintManager is null"); }
			constraintManager_ = constraintManager;
		}
		protected override void ValueChangedListenersPresent(bool present)
		{
			// Hooks upstream only when no public ValueChanged handler exists; otherwise the
			// ValueChanged add accessor has already subscribed, and a second subscription would
			// deliver every change twice.
			if (valueChanged_ == null)
			{
				if (present) { implementor_.TypedValueChanged += OnValueChanged; }
			}
			// Unhooks only when no public handler still depends on the upstream subscription.
			if ((valueChanged_ == null) && !present) { implementor_.TypedValueChanged -= OnValueChanged; }
			// While this is true, the ValueChanged accessors neither add nor remove the upstream
			// handler, leaving it to this method.
			objectBaseClassListening_ = present;

		}
		/// <summary>
		/// Follows the same pattern as ValueChangedListenersPresent, but for the constraint
		/// manager's ConstraintChanged event.
		/// </summary>
		protected override void ConstraintChangedListenersPresent(bool present)
		{
			if (constraintChanged_ == null)
			{

				if (present) { constraintManager_.ConstraintChanged += OnConstraintChanged; }

			}
			if ((constraintChanged_ == null) && !present) { constraintManager_.ConstraintChanged -= OnConstraintChanged; }
			constraintBaseClassListening_ = present;
		}
		/// <summary>
		/// Read/Write Constraint Manager on String Setting
		/// </summary>
		public ConstraintManager<StringConstraint, string> ConstraintManager
		{
			get { return constraintManager_; }
		}
		public override ConstraintManager<string> TypeConstraintManager()
		{
			return constraintManager_;
		}
		internal override ConstraintManager<string> GetTypeConstraintManager()
		{
			return constraintManager_;
		}
		protected override bool CanSetValueOnlineCore()
		{
			return implementor_.CanSetValueOnline;
		}
		protected override string GetRWTypedValueCore()
		{
			return implementor_.Value;
		}
		/// <summary>
		/// Writes pass straight to the implementor, so any validation and change events come from
		/// it.
		/// </summary>
		protected override void SetRWTypedValueCore(string value)
		{
			implementor_.Value = value;
		}
		protected override bool GetIsRelevantCore()
		{
			return implementor_.IsRelevant;
		}
		protected override ValueAccess GetAccessCore()
		{
			return implementor_.Access;
		}
		protected override SettingDynamics GetSettingDynamicsCore()
		{
			return implementor_.Dynamics;
		}
		internal override ExperimentModels GetModelsCore()
		{
			throw new Exception("The method or operation is not implemented.");
		}
		/// <summary>
		/// Removes the upstream handlers this class may have attached, then disposes the constraint
		/// manager and the implementor, which this setting treats as its own.
		/// </summary>
		public override void Dispose()
		{
			implementor_.TypedValueChanged -= OnValueChanged;
			implementor_.IsRelevantChanged -= OnIsRelevantChanged;
			constraintManager_.ConstraintChanged -= OnConstraintChanged;
			constraintManager_.Dispose();
			implementor_.Dispose();
		}
		public override event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence
		{
			add
			{
				lock (locker_)
				{
					// The implementor is hooked only when the first dependence handler arrives;
					// the null check and the add run under locker_, so concurrent adds cannot
					// subscribe twice.
					if (typedValueChangedForDependence_ == null) { implementor_.TypedValueChangedForDependence += OnTypedValueChangedForDependence; }
					typedValueChangedForDependence_ += value;
				}
			}
			remove
			{
				lock (locker_)
				{
					typedValueChangedForDependence_ -= value;
					// Unhooks once the last handler is gone, so an unobserved setting leaves no
					// handler on the implementor.
					if (typedValueChangedForDependence_ == null) { implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence; }
				}
			}
		}
		private void OnTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<string> e)
		{
			EventHandler<PropertyChangedEventArgs<string>> handler = typedValueChangedForDependence_;
			if (handler != null) { handler(this, e); }

			// After this setting's own subscribers have run, the same arguments go to the base
			// class's dependence notification.
			FireTypedValueChangedForDependence(e);
		}
		public override event EventHandler<PropertyChangedEventArgs<string>> ValueChanged
		{
			add
			{
				lock (locker_)
				{
					// Skipped while the base class is listening, because
					// ValueChangedListenersPresent then owns the single upstream subscription.
					if ((valueChanged_ == null) && !objectBaseClassListening_) { implementor_.TypedValueChanged += OnValueChanged; }
					valueChanged_ += value;
				}
			}
			remove
			{
				lock (locker_)
				{
					valueChanged_ -= value;
					if ((valueChanged_ == null) && !objectBaseClassListening_) { implementor_.TypedValueChanged -= OnValueChanged; }
				}
			}
		}
		private void OnValueChanged(object sender, PropertyChangedEventArgs<string> e)
		{
			EventHandler<PropertyChangedEventArgs<string>> handler = valueChanged_;
			if (handler != null) { handler(this, e); }

			FireValueChanged(e);
		}
		public event EventHandler<PropertyChangedEventArgs<StringConstraint>> ConstraintChanged
		{
			add
			{
				lock (locker_)
				{
					// Skipped while the base class is listening, because
					// ConstraintChangedListenersPresent then owns the single upstream
					// subscription.
					if ((constraintChanged_ == null) && !constraintBaseClassListening_) { constraintManager_.ConstraintChanged += OnConstraintChanged; }
					constraintChanged_ += value;
				}
			}
			remove
			{
				lock (locker_)
				{
					constraintChanged_ -= value;
					if ((constraintChanged_ == null) && !constraintBaseClassListening_) { constraintManager_.ConstraintChanged -= OnConstraintChanged; }
				}
			}
		}

		private void OnConstraintChanged(object sender, PropertyChangedEventArgs<StringConstraint> e)
		{
			EventHandler<PropertyChangedEventArgs<StringConstraint>> handler = constraintChanged_;
			if (handler != null) { handler(this, e); }
			// The value is wrapped again because the base class reports changes as
			// Constraint<string>, not StringConstraint.
			FireConstraintChanged(new PropertyChangedEventArgs<Constraint<string>>(e.Value));
		}
		/// <summary>
		/// This variable has to be defined in class hierarchy to avoid confusion
		/// </summary>
		private readonly object locker_ = new object();
		public override event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged
		{
			add
			{
				lock (locker_)
				{
					// This event has no base-class flag, so the plain rule applies: hook on the
					// first add and unhook on the last remove.
					if (isRelevantChanged_ == null) { implementor_.IsRelevantChanged += OnIsRelevantChanged; }
					isRelevantChanged_ += value;
				}
			}
			remove
			{
				lock (locker_)
				{
					isRelevantChanged_ -= value;
					if (isRelevantChanged_ == null) { implementor_.IsRelevantChanged -= OnIsRelevantChanged; }
				}
			}
		}
		private void OnIsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
		{
			EventHandler<PropertyChangedEventArgs<bool>> handler = isRelevantChanged_;
			if (handler != null) { handler(this, e); }
			FireIsRelevantChanged(e);
		}
		protected override void SetRWAsyncTypedValueCore(string value)
		{
			throw new Exception("This function is not appropriate for this device.");
		}
		private readonly IStringImplementor implementor_;
		private readonly ConstraintManager<StringConstraint, string> constraintManager_;
		/// <summary>
		/// Set by ValueChangedListenersPresent and read by the ValueChanged accessors.
		/// </summary>
		private bool objectBaseClassListening_;
		/// <summary>
		/// Set by ConstraintChangedListenersPresent and read by the ConstraintChanged accessors.
		/// </summary>
		private bool constraintBaseClassListening_;
		private EventHandler<PropertyChangedEventArgs<string>> valueChanged_;
		private EventHandler<PropertyChangedEventArgs<string>> typedValueChangedForDependence_;
		private EventHandler<PropertyChangedEventArgs<StringConstraint>> constraintChanged_;
		private EventHandler<PropertyChangedEventArgs<bool>> isRelevantChanged_;
	}
}
