/*
 * Builds the string constraints for an online-processing formula and validates the current formula
 * against the input data format and the sequence limits. The constructor subscribes to the
 * frames-to-store, cross-section size, formula, input-format and sequence-mode events and creates
 * the independent error constraint. Each of those events then rebuilds a fresh validator and the
 * two dependent constraints, and raises DependentConstraintChanged. InitializeValues must run once
 * to pick up the formula collection, enable and information settings from the dictionary. Validate
 * checks the last formula string seen against the last built validator, and Dispose removes the
 * subscriptions made here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


using TorleTo.SupportServices.Validation;


namespace TorleTo.DataProcessing.Setting
{
  class DataProcessConstraintManagerImplementor : IConstraintManagerImplementor<StringConstraint, String>, IFileValidatorImplementor
  {
    # region Events

    /// <see cref="IConstraintManagerImplementor{C, T}"/>
    public event EventHandler<PropertyChangedEventArgs<StringConstraint>> DependentConstraintChanged;

    # endregion Events

    # region Initialization

    /// <summary>
    /// Only the independent error constraint is built here. Constraints, the two dependent
    /// constraints and the validator stay null until the first subscribed event calls
    /// BuildConstraints.
    /// </summary>
    public DataProcessConstraintManagerImplementor( DataProcessFormulaImplementor dataProcessImpl, RangeSetting<Int64> framesToStore, RangeSetting<Int32> crossSectionSize, DataProcessingSettingManager settingManager )
    {
      dataProcessImpl_ = dataProcessImpl;
      framesToStore_ = framesToStore;
      crossSectionSize_ = crossSectionSize;
      settingManager_ = settingManager;
      settingManager_.BobHackEvent += settingManager__BobHackEvent;
      crossSectionSize_.IsRelevantChanged += crossSectionSize__IsRelevantChanged;
      crossSectionSize_.TypedValueChangedForDependence += crossSectionSize__TypedValueChangedForDependence;
      framesToStore_.IsRelevantChanged += framesToStore__IsRelevantChanged;
      framesToStore_.TypedValueChangedForDependence += framesToStore__TypedValueChangedForDependence;
      dataProcessImpl_.TypedValueChangedForDependence += DataProcessTypedValueChangedForDependence;
      dataProcessImpl_.Worker.InputFormatChanged += Worker_InputFormatChanged;
      BuildIndependentError();
    }

    /// <summary>
    /// Unhooks the handlers added by the constructor and by InitializeValues; the formula
    /// information handlers are removed only if InitializeValues found that setting.
    /// </summary>
    public void Dispose()
    {
      settingManager_.BobHackEvent -= settingManager__BobHackEvent;
      crossSectionSize_.IsRelevantChanged -= crossSectionSize__IsRelevantChanged;
      crossSectionSize_.TypedValueChangedForDependence -= crossSectionSize__TypedValueChangedForDependence;
      framesToStore_.IsRelevantChanged -= framesToStore__IsRelevantChanged;
      framesToStore_.TypedValueChangedForDependence -= framesToStore__TypedValueChangedForDependence;
      dataProcessImpl_.TypedValueChangedForDependence -= DataProcessTypedValueChangedForDependence;
      dataProcessImpl_.Worker.InputFormatChanged -= Worker_InputFormatChanged;
      if ( formulaInformation_ != null )
      {
        formulaInformation_.IsRelevantChanged -= formulaInformation__IsRelevantChanged;
        formulaInformation_.TypedValueChangedForDependence -= formulaInformation__TypedValueChangedForDependence;
      }
    }

    public void InitializeValues( Dictionary<String, Setting> DPSettings, RouteDataFormat inputFormat )
    {
      // The guard keys on the custom-formula setting, so it only trips when an earlier call found
      // that key in the dictionary.
      if ( dataProcessCollectionSetting_ != null )
      {
        throw new InvalidOperationException( "DataProcessConstraintManagerImpl::RegisterFileValidatorEvents - called more than once" );
      }

      Setting setting;
      if ( DPSettings.TryGetValue( "Camera.Experiment.OnlineProcessing.Formulas.CustomFormula", out setting ) )
      {
        // The as casts leave a field null when the entry has another type, and a missing key
        // leaves the field untouched.
        dataProcessCollectionSetting_ = setting as DataProcessCollectionSetting;
      }

      if ( DPSettings.TryGetValue( "Camera.Experiment.OnlineProcessing.Formulas.Enabled", out setting ) )
      {
        formulaEnableSetting_ = setting as CollectionSetting<Boolean>;
      }

      if ( DPSettings.TryGetValue( "Camera.Experiment.OnlineProcessing.Formulas.ProcessingInformation", out setting ) )
      {
        formulaInformation_ = setting as ReadOnlySetting<DataProcessFormulaInfo>;
        formulaInformation_.IsRelevantChanged += formulaInformation__IsRelevantChanged;
        formulaInformation_.TypedValueChangedForDependence += formulaInformation__TypedValueChangedForDependence;
      }

      // CreateValidator dereferences Worker.InputFormat, so an unset input format is filled here
      // from the route's output format.
      if ( dataProcessImpl_.Worker.InputFormat == null )
      {
        dataProcessImpl_.Worker.InputFormat = dataProcessImpl_.RouteUpdater.DataRoute.OutputFormat;
      }
    }

    # endregion Initialization

    # region Methods

    private void settingManager__BobHackEvent( Object sender, BobHackEventArgs e )
    {
      // The sequence flag and the maximum step count are cached, because CreateValidator reads
      // them on every later rebuild and not only this one.
      isSequenceMode_ = e.IsSequenceMode;
      maxSequenceSize_ = e.MaxSequenceSteps;

      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void crossSectionSize__IsRelevantChanged( object sender, PropertyChangedEventArgs<Boolean> e )
    {
      // This handler and every handler below rebuild first and only then raise, so listeners of
      // DependentConstraintChanged receive the newly built constraint objects.
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void crossSectionSize__TypedValueChangedForDependence( object sender, PropertyChangedEventArgs<Int32> e )
    {
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void framesToStore__IsRelevantChanged( object sender, PropertyChangedEventArgs<Boolean> e )
    {
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void framesToStore__TypedValueChangedForDependence( object sender, PropertyChangedEventArgs<Int64> e )
    {
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void formulaInformation__IsRelevantChanged( object sender, PropertyChangedEventArgs<Boolean> e )
    {
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void formulaInformation__TypedValueChangedForDependence( object sender, PropertyChangedEventArgs<DataProcessFormulaInfo> e )
    {
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    # endregion Methods

    # region Fields

    /// <see cref="IConstraintManagerImplementor{C, T}"/>
    private ReadOnlyCollection<StringConstraint> Constraints_;

    /// <see cref="IFileValidatorImplementor"/>
    private DataProcessConstraint TightestConstraint_;
    /// <see cref="IFileValidatorImplementor"/>
    private DataProcessConstraint TightestErrorConstraint_;
    /// <see cref="IFileValidatorImplementor"/>
    private DataProcessConstraint LoosestErrorConstraint_;

    private DataProcessCollectionSetting dataProcessCollectionSetting_;
    private CollectionSetting<Boolean> formulaEnableSetting_;
    private RangeSetting<Int64> framesToStore_;
    private RangeSetting<Int32> crossSectionSize_;
    private ReadOnlySetting<DataProcessFormulaInfo> formulaInformation_;
    private Boolean isSequenceMode_;
    private Int64 maxSequenceSize_;
    private DataProcessingSettingManager settingManager_;

    private DataProcessValidator processValidator_;
    private FormulaValidator dependentFormulaValidator_;
    private DataProcessFormulaImplementor dataProcessImpl_;

    private String formulaString_;

    # endregion Fields

    # region Properites

    /// <see cref="IConstraintManagerImplementor{C, T}"/>
    public ReadOnlyCollection<StringConstraint> Constraints
    {
      // Null until the first rebuild. After that, every rebuild sets a new collection holding the
      // loosest error, tightest error and tightest constraints, in that order.
      get { return Constraints_; }
    }

    # endregion Properites

    # region Private Properites

    /// <summary>
    /// While the formula setting itself is not relevant, Validate returns null.
    /// </summary>
    private Boolean IsRelevant { get { return dataProcessImpl_.IsRelevant; } }

    /// <see cref="IFileValidatorImplementor"/>
    public StringConstraint TightestConstraint
    {
      get { return TightestConstraint_; }
    }

    /// <see cref="IFileValidatorImplementor"/>
    public StringConstraint TightestErrorConstraint
    {
      get { return TightestErrorConstraint_; }
    }

    /// <see cref="IFileValidatorImplementor"/>
    public StringConstraint LoosestErrorConstraint
    {
      get { return LoosestErrorConstraint_; }
    }

    # endregion Private Properites

    # region Private Methods

    private void RaiseDependentConstraintChange()
    {
      // The event is raised twice per change: first with the dependent error constraint, then with
      // the dependent warning constraint. No event is raised for the independent constraint.
      if ( DependentConstraintChanged != null )
      {
        PropertyChangedEventArgs<StringConstraint> loosestErrorArgs = new PropertyChangedEventArgs<StringConstraint>( TightestErrorConstraint_ );
        DependentConstraintChanged( this, loosestErrorArgs );

        PropertyChangedEventArgs<StringConstraint> tightestErrorArgs = new PropertyChangedEventArgs<StringConstraint>( TightestConstraint_ );
        DependentConstraintChanged( this, tightestErrorArgs );
      }
    }

    private void BuildConstraints()
    {
      // CreateValidator must run first, because the two dependent builders read
      // dependentFormulaValidator_ and would otherwise wrap the previous validator or null.
      CreateValidator();

      BuildDependentError();
      BuildDependentWarning();

      List<StringConstraint> constraints = new List<StringConstraint>();

      constraints.Add( LoosestErrorConstraint_ );
      constraints.Add( TightestErrorConstraint_ );
      constraints.Add( TightestConstraint_ );

      // The list is rebuilt from scratch, so earlier references to the dependent constraints go
      // stale after a rebuild, while LoosestErrorConstraint_ stays the same instance.
      Constraints_ = new ReadOnlyCollection<StringConstraint>( constraints );
    }

    private void BuildIndependentError()
    {
      // The independent validator is sealed without any input format or frame count assigned. It
      // is built once, from the constructor, and marked stateless.
      DataProcessValidator validator = new DataProcessValidator();
      validator.Seal();

      FormulaValidator formulaValidator = new FormulaValidator( validator );

      FormulaStringConstraintImplementor implementor = new FormulaStringConstraintImplementor(
          true, // stateless
          new ReadOnlyCollection<Char>( new List<Char>() ), // illegalCharacters
          formulaValidator, // formulaValidator
          ConstraintScope.Independent, // scope
          ConstraintSeverity.Error ); // severity 

      LoosestErrorConstraint_ = new DataProcessConstraint( implementor );
    }

    private void BuildDependentError()
    {
      // Both dependent constraints share the validator made by the latest CreateValidator and
      // differ only in severity.
      FormulaStringConstraintImplementor implementor = new FormulaStringConstraintImplementor(
          false, // stateless
          new ReadOnlyCollection<Char>( new List<Char>() ), // illegalCharacters
          dependentFormulaValidator_, // formulaValidator
          ConstraintScope.Dependent, // scope
          ConstraintSeverity.Error ); // severity 

      TightestErrorConstraint_ = new DataProcessConstraint( implementor );
    }

    private void BuildDependentWarning()
    {
      FormulaStringConstraintImplementor implementor = new FormulaStringConstraintImplementor(
          false, // stateless
          new ReadOnlyCollection<Char>( new List<Char>() ), // illegalCharacters
          dependentFormulaValidator_, // formulaValidator
          ConstraintScope.Dependent, // scope
          ConstraintSeverity.Warning ); // severity 

      TightestConstraint_ = new DataProcessConstraint( implementor );
    }

    private void CreateValidator()
    {
      // A new validator is created on every rebuild, and all of its inputs are assigned before
      // Seal is called.
      processValidator_ = new DataProcessValidator();
      dependentFormulaValidator_ = new FormulaValidator( processValidator_ );
      processValidator_.InputFrameFormat = dataProcessImpl_.Worker.InputFormat.FrameFormat;
      processValidator_.InputSensorFormat = dataProcessImpl_.Worker.InputFormat.SensorFormat;

      // Frame counts are checked only for a relevant formula whose frame flow is not Normal, and
      // only in sequence mode; otherwise InputFrameCount stays null.
      if ( formulaInformation_ != null
        && formulaInformation_.IsRelevant
        && formulaInformation_.Value.Formula.FrameFlow != FrameFlow.Normal )
      {
        if ( isSequenceMode_ == true )
        {
          Int64 framesToStore;
          // When the cross-section size is relevant, it replaces frames to store as the per-input
          // frame count.
          if ( crossSectionSize_.IsRelevant == true )
          {
            framesToStore = crossSectionSize_.Value;
          }
          else
          {
            framesToStore = framesToStore_.Value;
          }

          // Integer division gives the whole number of inputs the sequence can feed after the
          // initial skip. With 100 steps, 10 skipped and 30 frames to store, (100 - 10) / 30 = 3.
          // A frame count of zero throws DivideByZeroException.
          Int64 availableFrames = ( maxSequenceSize_ - ( long ) formulaInformation_.Value.Formula.FrameFlow.InitialSkipFrames ) / framesToStore;
          // If the formula needs no more inputs than are available, the count stays null. With 3
          // available, needing 3 leaves it null and needing 4 sets it to 1.
          processValidator_.InputFrameCount = formulaInformation_.Value.Formula.FrameFlow.InputFrames.Value <= availableFrames ? null : ( long? ) 1;
        }
        else
        {
          processValidator_.InputFrameCount = null;
        }
      }
      else
      {
        processValidator_.InputFrameCount = null;
      }

      processValidator_.Seal();
    }

    private ValidationResult CreateValidationResult( StringFormulaValidationFailure processResult )
    {
      List<Setting> errorSources = new List<Setting>();
      List<Setting> warningSources = new List<Setting>();

      DataProcessConstraint warningStringConstraint = null;
      DataProcessConstraint errorStringConstraint = null;

      // No failure object of either kind means there is nothing to report.
      if ( processResult.DataProcessFailure == null && processResult.SyntaxFailure == null )
      {
        return null;
      }

      // A missing warnings-only flag is treated as false, so results default to the error form.
      Boolean warningsOnly = processResult.DataProcessWarningsOnly ?? false;

      if ( processResult.DataProcessFailure != null
        && processResult.DataProcessFailure.Errors.Count != 0 )
      {
        foreach ( StringDataProcessValidationFailure failure in processResult.DataProcessFailure.Errors )
        {
          if ( failure.Errors.Count != 0 )
          {
            // Every failure points at the same enable setting, and the Contains check keeps it
            // from being added twice. The error constraint chosen is always the dependent error
            // one.
            if ( !errorSources.Contains( formulaEnableSetting_ ) )
            {
              errorSources.Add( formulaEnableSetting_ );
              errorStringConstraint = TightestErrorConstraint_;
            }
          }

          // Warnings are gathered independently of errors, so one failure can add the setting to
          // both lists.
          if ( failure.Warnings.Count != 0 )
          {
            if ( !warningSources.Contains( formulaEnableSetting_ ) )
            {
              warningSources.Add( formulaEnableSetting_ );
              warningStringConstraint = TightestConstraint_;
            }
          }
        }
      }

      // Syntax errors count only as errors; syntax warnings are not read.
      if ( processResult.SyntaxFailure != null
        && processResult.SyntaxFailure.Errors.Count != 0 )
      {
        if ( !errorSources.Contains( formulaEnableSetting_ ) )
        {
          errorSources.Add( formulaEnableSetting_ );
          errorStringConstraint = TightestErrorConstraint_;
        }
      }

      // Failure objects whose lists are all empty still end here, with no result.
      if ( errorSources.Count == 0 && warningSources.Count == 0 )
      {
        return null;
      }

      // In warnings-only mode, any collected error sources and error constraint are dropped and
      // the result is flagged to replace. Otherwise both errors and warnings are reported.
      if ( warningsOnly == true )
      {
        return new ValidationResult( true, // replace
            dataProcessCollectionSetting_, // source
            null,
            warningStringConstraint, // problemConstraint
            new ReadOnlyCollection<Setting>( new List<Setting>() ), // errorSources
            new ReadOnlyCollection<Setting>( warningSources ) ); // waringSources
      }
      else
      {
        return new ValidationResult( false, // replace
          dataProcessCollectionSetting_, // source
          errorStringConstraint,
          warningStringConstraint, // problemConstraint
          new ReadOnlyCollection<Setting>( errorSources ), // errorSources
          new ReadOnlyCollection<Setting>( warningSources ) ); // waringSources
      }
    }

    private void DataProcessTypedValueChangedForDependence( Object sender, PropertyChangedEventArgs<String> e )
    {
      // An unchanged formula string skips the rebuild, so repeated notifications with the same
      // text raise no constraint events.
      if ( formulaString_ == e.Value )
      {
        return;
      }

      formulaString_ = e.Value;

      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    private void Worker_InputFormatChanged( Object sender, PropertyChangedEventArgs<RouteDataFormat> e )
    {
      BuildConstraints();
      RaiseDependentConstraintChange();
    }

    #endregion Private Methods

    #region IFileValidatorImplementor Members

    /// <see cref="IFileValidatorImplementor"/>
    public ValidationResult Validate()
    {
      // Before the first rebuild both validator fields are null, so Validate returns null until
      // some subscribed event has fired.
      if ( !IsRelevant || processValidator_ == null || dependentFormulaValidator_ == null )
      {
        return null;
      }

      // The returned failure is turned into a ValidationResult; a null failure means the formula
      // passed.
      StringFormulaValidationFailure processResult = dependentFormulaValidator_.Validate( formulaString_, false, true );

      if ( processResult == null )
      {
        return null;
      }

      return CreateValidationResult( processResult );
    }

    #endregion
  }
}
