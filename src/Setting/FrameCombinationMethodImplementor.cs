/*
 * Holds the frame-combination method setting and keeps a FrameCombinationWorker in step with it: a
 * new method is announced through the value events and then pushed to the worker. Relevance
 * follows the frame-accumulation setting and is true only above one. Each change of relevance adds
 * the worker to the data route or removes it, through the route updater. The accumulation count
 * itself is pushed to the worker whenever that setting changes.
 */
using System;


namespace TorleTo.DataProcessing.Setting
{
  class FrameCombinationMethodImplementor : ICollectionImplementor<FrameCombinationMethod>
  {
    # region Events

    /// <see cref="ICollectionImplementor{T}"/>
    public event EventHandler<PropertyChangedEventArgs<Boolean>> IsRelevantChanged;

    /// <see cref="ICollectionImplementor{T}"/>
    public event EventHandler<PropertyChangedEventArgs<FrameCombinationMethod>> TypedValueChanged;

    /// <see cref="ICollectionImplementor{T}"/>
    public event EventHandler<PropertyChangedEventArgs<FrameCombinationMethod>> TypedValueChangedForDependence;

    # endregion Events

    # region Construction

    public FrameCombinationMethodImplementor( RouteUpdater routeUpdater, DataWorker dataWorker, Setting<Int64> frameAccumulations )
    {
      RouteUpdater_ = routeUpdater;
      DataWorker_ = dataWorker;
      ( (FrameCombinationWorker) DataWorker_ ).Method = value_;
      // RouteUpdater_ must be assigned before this line, because a count above one flips
      // IsRelevant from false and so updates the route at once. A count of one or less makes no
      // route call.
      IsRelevant = frameAccumulations.Value > 1;

      FrameAccumulations_ = frameAccumulations;
      FrameAccumulations_.TypedValueChangedForDependence += FrameAccumulations_TypedValueChangedForDependence;
    }

    # endregion Construction

    # region Methods

    private void AddRemoveProcessToRouter( Boolean relevant )
    {
      RouteUpdater_.UpdateRoute( DataWorker_, relevant );
    }

    # endregion Methods

    # region Fields

    private FrameCombinationMethod value_ = FrameCombinationMethod.SumCombination;
    private Setting<Int64> FrameAccumulations_;
    private Boolean IsRelevant_;
    private RouteUpdater RouteUpdater_;
    private DataWorker DataWorker_;

    #  endregion Fields

    # region Properties

    /// <see cref="ICollectionImplementor{T}"/>
    public FrameCombinationMethod Value
    {
      get
      {
        return value_;
      }

      set
      {
        // Setting the same method again raises no events and leaves the worker untouched.
        if ( value_.Equals( value ) )
        {
          return;
        }

        value_ = value;
        RaiseEvents();
      }
    }

    #endregion Properties

    #region IDisposable Members

    public void Dispose()
    {
      if ( FrameAccumulations_ != null )
      {
        FrameAccumulations_.TypedValueChangedForDependence -= FrameAccumulations_TypedValueChangedForDependence;
      }
    }

    #endregion

    /// <see cref="ICollectionImplementor{T}"/>
    public Boolean IsRelevant
    {
      get { return IsRelevant_; }
      private set
      {
        if ( IsRelevant_ == value )
        {
          return;
        }

        IsRelevant_ = value;
        RaiseIsRelevant();
      }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public Boolean CanSetValueOnline
    {
      // None of the online, asynchronous or cancel paths are supported: the flags report false,
      // and SetValueAsync and Cancel throw.
      get { return false; }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public Boolean CanSetValueAsync
    {
      get { return false; }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public FrameCombinationMethod SetValueAsync
    {
      set { throw new NotSupportedException( "This property is not for this device." ); }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public Boolean CanCancel
    {
      get { return false; }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public void Cancel()
    {
      throw new NotSupportedException( "This property is not for this device." );
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public Boolean IsBusy
    {
      get { return false; }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public ValueAccess Access
    {
      get { return ValueAccess.ReadWrite; }
    }

    /// <see cref="ICollectionImplementor{T}"/>
    public SettingDynamics Dynamics
    {
      // Both the value and the relevance can change at run time, and each raises its own events.
      get { return SettingDynamics.Value | SettingDynamics.IsRelevant; }
    }

    private void RaiseEvents()
    {
      //Raise the value changed events, for the data processing framework and vmod classes.
      if ( TypedValueChanged != null )
      {
        // Listeners of both events run before the worker receives the new method.
        TypedValueChanged( this, new PropertyChangedEventArgs<FrameCombinationMethod>( value_ ) );
      }
      if ( TypedValueChangedForDependence != null )
      {
        TypedValueChangedForDependence( this, new PropertyChangedEventArgs<FrameCombinationMethod>( value_ ) );
      }

      //Tell the actual process about the change.
      ( (FrameCombinationWorker) DataWorker_ ).Method = Value;
    }

    private void RaiseIsRelevant()
    {
      if ( IsRelevantChanged != null )
      {
        // The route is updated only after the IsRelevantChanged listeners have run.
        IsRelevantChanged( this, new PropertyChangedEventArgs<Boolean>( IsRelevant_ ) );
      }

      //Update the post processing engine.
      AddRemoveProcessToRouter( IsRelevant_ );
    }

    void FrameAccumulations_TypedValueChangedForDependence(object sender, PropertyChangedEventArgs<Int64> e)
    {
      // An accumulation of 5 makes the setting relevant and adds the worker, while 1 removes it.
      // The relevance and route change happen before the worker's frame count is set, and the
      // count is set even when the setting is not relevant.
      IsRelevant = (e.Value > 1);

      //Tell the process that frame accumulation has changed.
      ( (FrameCombinationWorker) DataWorker_ ).FramesCombined = e.Value;
    }
  }
}
