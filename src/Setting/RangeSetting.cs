/*
 * Exposes a struct-valued read-write setting whose value, relevance, access and dynamics come from
 * an IRangeImplementor and whose range constraints come from a ConstraintManager. Reads and writes
 * pass straight to the implementor. Events are relayed lazily: the handler on the implementor or
 * manager is attached only while someone listens, and each relay notifies this class's subscribers
 * with this setting as sender, then fires the matching base-class event. For ValueChanged and
 * ConstraintChanged, the base class reports its own listeners through the ListenersPresent hooks,
 * and a flag per event keeps the shared inner handler attached while either side needs it.
 */
#region Using directives

using System;
using TorleTo.DataStorage;

#endregion

namespace TorleTo.DataProcessing.Setting
{
  public class RangeSetting<T> : ReadWriteSetting<T> where T : struct
  {
    #region Fields

    /// <summary>
    /// Serializes the add and remove accessors so that checking a delegate field and attaching or
    /// detaching the inner handler happen as one step.
    /// </summary>
    private readonly object locker_ = new object( );

    #endregion Fields

    private readonly IRangeImplementor<T> implementor_;

    private readonly ConstraintManager<RangeConstraint<T>, T>
      constraintManager_;

    internal RangeSetting(string name,
      IRangeImplementor<T> implementor,
      ConstraintManager<RangeConstraint<T>, T> constraintManager)
      : base( name )
    {
      implementor_ = implementor;

      // Only the constraint manager is checked; the implementor is stored as given.
      if (constraintManager == null)
        throw new ArgumentNullException( "constraintManager is null" );

      constraintManager_ = constraintManager;
    }

    /// <summary>
    /// True while base-class value listeners exist; the ValueChanged accessors leave the
    /// implementor subscription alone while it is set.
    /// </summary>
    private bool objectBaseClassListening_;

    /// <summary>
    /// Attaches or detaches the implementor handler only when this class has no ValueChanged
    /// subscribers of its own; otherwise the handler is already attached and only the flag is
    /// recorded. Trace: a local subscriber attaches it, the base reports present (flag set), the
    /// local subscriber leaves but the flag keeps it attached, and a later present=false with no
    /// local subscribers detaches it.
    /// </summary>
    protected sealed override void ValueChangedListenersPresent( bool present )
    {
      if (valueChanged_ == null && present)
      {
        implementor_.TypedValueChanged += OnValueChanged;
        objectBaseClassListening_ = true;
      }
      else if (valueChanged_ == null && !present)
      {
        implementor_.TypedValueChanged -= OnValueChanged;
        objectBaseClassListening_ = false;
      }
      else
        objectBaseClassListening_ = present;
    }

    private bool constraintBaseClassListening_;

    /// <summary>
    /// Mirrors ValueChangedListenersPresent for the constraint manager's ConstraintChanged event,
    /// tracked by constraintBaseClassListening_.
    /// </summary>
    protected sealed override void ConstraintChangedListenersPresent(bool present)
    {
      if (constraintChanged_ == null && present)
      {
        constraintManager_.ConstraintChanged += OnConstraintChanged;
        constraintBaseClassListening_ = true;
      }
      else if (constraintChanged_ == null && !present)
      {
        constraintManager_.ConstraintChanged -= OnConstraintChanged;
        constraintBaseClassListening_ = false;
      }
      else
        constraintBaseClassListening_ = present;
    }

    public ConstraintManager<RangeConstraint<T>, T> ConstraintManager
    {
      get { return constraintManager_; }
    }

    /// <summary>
    /// Both accessors return the same manager, typed through its ConstraintManager&lt;T&gt; base.
    /// </summary>
    public override ConstraintManager<T> TypeConstraintManager()
    {
      return constraintManager_;
    }

    internal sealed override ConstraintManager<T> GetTypeConstraintManager()
    {
      return constraintManager_;
    }

    private System.EventHandler<PropertyChangedEventArgs<T>>
      typedValueChangedForDependence_;

    public override event EventHandler<PropertyChangedEventArgs<T>>
      TypedValueChangedForDependence
    {
      add
      {
        lock (locker_)
        {
          // The first subscriber attaches the relay to the implementor, and removing the last one
          // detaches it; so FireTypedValueChangedForDependence reaches base listeners only while
          // this event has a subscriber.
          if (typedValueChangedForDependence_ == null)
            implementor_.TypedValueChangedForDependence +=
              OnTypedValueChangedForDependence;
          typedValueChangedForDependence_ += value;
        }
      }
      remove
      {
        lock (locker_)
        {
          typedValueChangedForDependence_ -= value;
          if (typedValueChangedForDependence_ == null)
            implementor_.TypedValueChangedForDependence -=
              OnTypedValueChangedForDependence;
        }
      }
    }

    private System.EventHandler<PropertyChangedEventArgs<T>> valueChanged_;

    public override event EventHandler<PropertyChangedEventArgs<T>>
      ValueChanged
    {
      add
      {
        lock (locker_)
        {
          // Attaches only if neither local subscribers nor base-class listeners already hold the
          // implementor handler, so the handler is not added a second time.
          if (valueChanged_ == null && !objectBaseClassListening_)
            implementor_.TypedValueChanged += OnValueChanged;
          valueChanged_ += value;
        }
      }
      remove
      {
        lock (locker_)
        {
          valueChanged_ -= value;
          if (valueChanged_ == null && !objectBaseClassListening_)
            implementor_.TypedValueChanged -= OnValueChanged;
        }
      }
    }

    private System.EventHandler<PropertyChangedEventArgs<RangeConstraint<T>>>
      constraintChanged_;

    public event EventHandler<PropertyChangedEventArgs<RangeConstraint<T>>>
      ConstraintChanged
    {
      add
      {
        lock (locker_)
        {
          if (constraintChanged_ == null && !constraintBaseClassListening_)
            constraintManager_.ConstraintChanged += OnConstraintChanged;
          constraintChanged_ += value;
        }
      }
      remove
      {
        lock (locker_)
        {
          constraintChanged_ -= value;
          if (constraintChanged_ == null && !constraintBaseClassListening_)
            constraintManager_.ConstraintChanged -= OnConstraintChanged;
        }
      }
    }

    private System.EventHandler<PropertyChangedEventArgs<bool>>
      isRelevantChanged_;

    public override event EventHandler<PropertyChangedEventArgs<bool>>
      IsRelevantChanged
    {
      add
      {
        lock (locker_)
        {
          // IsRelevantChanged has no base-class hook, so its relay, like the dependence relay, is
          // attached only while local subscribers exist.
          if (isRelevantChanged_ == null)
            implementor_.IsRelevantChanged += OnIsRelevantChanged;
          isRelevantChanged_ += value;
        }
      }
      remove
      {
        lock (locker_)
        {
          isRelevantChanged_ -= value;
          if (isRelevantChanged_ == null)
            implementor_.IsRelevantChanged -= OnIsRelevantChanged;
        }
      }
    }

    #region Event Handling

    /// <summary>
    /// Local subscribers are called first, with this setting as sender instead of the implementor,
    /// then the base-class ValueChanged listeners.
    /// </summary>
    private void OnValueChanged( object sender, PropertyChangedEventArgs<T> e )
    {
      var temp = valueChanged_;
      if (temp != null)
        temp( this, e );
      FireValueChanged( e );
    }

    #endregion Event Handling

    #region Implementation

    protected sealed override bool CanSetValueOnlineCore()
    {
      return implementor_.CanSetValueOnline;
    }

    protected override T GetRWTypedValueCore()
    {
      return implementor_.Value;
    }

    protected override void SetRWTypedValueCore( T value )
    {
      implementor_.Value = value;
    }

    protected sealed override bool GetIsRelevantCore()
    {
      return implementor_.IsRelevant;
    }

    protected sealed override ValueAccess GetAccessCore()
    {
      return implementor_.Access;
    }

    protected sealed override SettingDynamics GetSettingDynamicsCore()
    {
      return implementor_.Dynamics;
    }

    /// <summary>
    /// Asynchronous writes are not supported: this always throws.
    /// </summary>
    protected override void SetRWAsyncTypedValueCore( T value )
    {
      throw new Exception( "This function is not appropriate for this device." );
    }

    internal sealed override ExperimentModels GetModelsCore()
    {
      throw new Exception( "The method or operation is not implemented." );
    }

    #endregion Implementation

    #region Event Handling

    private void OnTypedValueChangedForDependence( object sender,
      PropertyChangedEventArgs<T> e )
    {
      var temp = typedValueChangedForDependence_;
      if (temp != null)
        temp( this, e );
      FireTypedValueChangedForDependence( e );
    }


    private void OnConstraintChanged( object sender,
      PropertyChangedEventArgs<RangeConstraint<T>> e )
    {
      var temp = constraintChanged_;
      if (temp != null)
        temp( this, e );
      // The base event is typed on Constraint<T>, so the range constraint is rewrapped in new
      // event arguments instead of being passed on.
      FireConstraintChanged( new PropertyChangedEventArgs<Constraint<T>>( e.Value ) );
    }


    private void OnIsRelevantChanged( object sender,
                                      PropertyChangedEventArgs<bool> e )
    {
      var temp = isRelevantChanged_;
      if (temp != null)
        temp( this, e );
      FireIsRelevantChanged(e);
    }
    #endregion Event Handling

    /// <summary>
    /// Handlers are removed first so the relays are off before the manager and the implementor,
    /// which this setting owns, are disposed.
    /// </summary>
    public sealed override void Dispose()
    {
      implementor_.TypedValueChangedForDependence -=OnTypedValueChangedForDependence;
      implementor_.TypedValueChanged -= OnValueChanged;
      implementor_.IsRelevantChanged -= OnIsRelevantChanged;
      constraintManager_.ConstraintChanged -= OnConstraintChanged;
      constraintManager_.Dispose();
      implementor_.Dispose();
      
    }
  }
}
