/*
 * Supplies the three collection constraints for a named setting and checks that setting's current
 * value against them. Construction builds plain constraints over the allowed collection.
 * InitializeValues then binds the setting from the supplied dictionary once and, for the
 * binning-provider setting alone, passes the dictionary to HandleSoftwareBinningConstraint.
 * Validate must come after InitializeValues has found the setting, because it reads Setting_
 * without a null check. Three handlers for source-region, output-region and orientation changes
 * each raise DependentConstraintChanged carrying the tightest error constraint.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TorleTo.DataProcessing.Setting;
using TorleTo.SensingDevices;

#endregion



namespace TorleTo.DataProcessing.Setting
{
  public partial class GenericCollectionConstraintsManagerImplementor<T> : IConstraintManagerImplementor<CollectionConstraint<T>, T>, IFileValidatorImplementor
  {
    private ReadOnlyCollection<CollectionConstraint<T>> Constraints_;
    private CollectionConstraint<T> TightestConstraint_;
    private CollectionConstraint<T> TightestErrorConstraint_;
    private CollectionConstraint<T> LoosestErrorConstraint_;
    private readonly ReadOnlyCollection<T> dataTypeCollection_;

    private RegionsOfInterestSetting sourceRegions_;
    private RegionsOfInterestSetting targetRegions_;
    private CollectionSetting<ImageOrientation> orientationSetting_;
    private RegionErrorValidator regionErrorValidator_;
    private RegionWarningValidator regionWarningValidator_;
    private RegionOfInterestCollection inputRegions_;
    private RegionOfInterestCollection outputRegions_;
    private Setting Setting_;
    private string SettingName_;

    #region IConstraintManagerImplementor<CollectionConstraint<T>,T> Members

    public GenericCollectionConstraintsManagerImplementor(
      string name,
      ReadOnlyCollection<T> collection )
    {
      SettingName_ = name;
      dataTypeCollection_ = collection;
      BuildConstraints( dataTypeCollection_ );
    }

    public ReadOnlyCollection<CollectionConstraint<T>> Constraints
    {
      get { return Constraints_; }
    }

    public CollectionConstraint<T> TightestConstraint
    {
      get { return TightestConstraint_; }
    }

    public CollectionConstraint<T> TightestErrorConstraint
    {
      get { return TightestErrorConstraint_; }
    }

    public CollectionConstraint<T> LoosestErrorConstraint
    {
      get { return LoosestErrorConstraint_; }
    }
    #endregion

    #region Dependent constraint change

    public event EventHandler<PropertyChangedEventArgs<CollectionConstraint<T>>> DependentConstraintChanged;

    #endregion

    #region IFileValidatorImplementor Members

    public void InitializeValues(Dictionary<string, Setting> DPSettings, RouteDataFormat inputFormat)
    {
      // Runs once per instance: a setting that is already bound, or an earlier call, ends the
      // method at once.
      if (Setting_ != null)
        return;

      if (registered_)
      {
        return;
      }

      // The flag is set before the lookup, so if SettingName_ is not in the dictionary, Setting_
      // stays null and later calls still return early instead of retrying.
      registered_ = true;

      Setting newSetting;
      if (DPSettings.TryGetValue(SettingName_, out newSetting))
      {
        Setting_ = newSetting;
      }

      // Equals here is an exact, case-sensitive match; any other setting name skips this step.
      if (SettingName_.Equals("Camera.ReadoutControl.RegionsOfInterest.BinningProvider"))
      {
        HandleSoftwareBinningConstraint(DPSettings);
      }
    }

    private bool registered_;

    /// <summary>
    /// Returns null both when the setting is not relevant and when every constraint accepts the
    /// value; a non-null result is always built with false as its first argument.
    /// </summary>
    public ValidationResult Validate()
    {
      if (!Setting_.IsRelevant)
        return null;

      bool result = false;

      List<Setting> errorSettings = new List<Setting>();
      List<Setting> warningSettings = new List<Setting>();

      Constraint erroringConstraint = null;
      Constraint conflictingConstraint = null;

      // Validate each constraint; only the generic ones carry error and warning settings
      foreach (CollectionConstraint<T> constraint in Constraints_)
      {
        var c = constraint as GenericCollectionConstraint<T>;
        // Every constraint is checked even after one fails, so settings from all failing generic
        // constraints are gathered. Plain CollectionConstraint entries can mark failure but add no
        // settings, and duplicates across constraints are kept.
        if (!constraint.IsValid(Setting_.Value))
        {
          result = true; //failed
          if (c != null && c.ErrorSettings.Count > 0)
            errorSettings.AddRange(c.ErrorSettings);
          if (c != null && c.WarningSettings.Count > 0)
            warningSettings.AddRange(c.WarningSettings);
        }
      }

      if (result)
      {
        // The erroring and conflicting constraints go out as null because nothing in the loop
        // assigns them.
        return new ValidationResult(
          false,
          Setting_,
          erroringConstraint,
          conflictingConstraint,
          new ReadOnlyCollection<Setting>(errorSettings),
          new ReadOnlyCollection<Setting>(warningSettings));
      }
      return null;
    }

    #endregion

    #region Constraint Building
    /// <summary>
    /// Replaces all three constraint fields and Constraints_; callers holding the earlier
    /// Constraints collection keep the old one. The validators receive sourceRegions_ and
    /// targetRegions_ as they are at call time.
    /// </summary>
    private void BuildSoftwareBinningConstraint(
      ReadOnlyCollection<T> dataTypeCollection )
    {
      regionErrorValidator_ = new RegionErrorValidator( sourceRegions_ );

      // Both error constraints wrap the same validator list; the warning constraint gets a list
      // of its own.
      List<ISettingValidator> row = new List<ISettingValidator>() { regionErrorValidator_ };
      List<CollectionConstraint<T>> constraints = new List<CollectionConstraint<T>>();
      TightestErrorConstraint_ = new GenericCollectionConstraint<T>(
        ConstraintScope.Independent, ConstraintSeverity.Error,
        dataTypeCollection,
        new ReadOnlyCollection<ISettingValidator>( row ) );
      constraints.Add( TightestErrorConstraint_ );
      LoosestErrorConstraint_ = new GenericCollectionConstraint<T>(
        ConstraintScope.Independent, ConstraintSeverity.Error,
        dataTypeCollection,
        new ReadOnlyCollection<ISettingValidator>( row ) );
      constraints.Add( LoosestErrorConstraint_ );
      row = new List<ISettingValidator>();

      regionWarningValidator_ =
        new RegionWarningValidator( targetRegions_, false, false );
      row.Add( regionWarningValidator_ );
      TightestConstraint_ = new GenericCollectionConstraint<T>(
        ConstraintScope.Independent, ConstraintSeverity.Warning,
        dataTypeCollection,
        new ReadOnlyCollection<ISettingValidator>( row ) );
      // Here Constraints_ ends with the warning constraint, the reverse of BuildConstraints, which
      // lists it first.
      constraints.Add( TightestConstraint_ );

      Constraints_ = new ReadOnlyCollection<CollectionConstraint<T>>
        ( constraints );
    }

    /// <summary>
    /// Default set used by the constructor: three plain constraints over the allowed collection,
    /// one Warning and two Error, with no validators.
    /// </summary>
    private void BuildConstraints(
      ReadOnlyCollection<T> dataTypeCollection )
    {
      List<CollectionConstraint<T>> constraints = new List<CollectionConstraint<T>>();
      TightestConstraint_ = new CollectionConstraint<T>(ConstraintScope.Independent,
        ConstraintSeverity.Warning,
        dataTypeCollection );
      constraints.Add( TightestConstraint_ );

      TightestErrorConstraint_ =
        new CollectionConstraint<T>(ConstraintScope.Independent,
        ConstraintSeverity.Error,
        dataTypeCollection );
      constraints.Add( TightestErrorConstraint_ );

      LoosestErrorConstraint_ =
        new CollectionConstraint<T>(ConstraintScope.Independent,
        ConstraintSeverity.Error,
        dataTypeCollection );
      constraints.Add( LoosestErrorConstraint_ );

      Constraints_ = new ReadOnlyCollection<CollectionConstraint<T>>( constraints );
    }
    #endregion

    #region Event Handling

    private void RaiseDependentConstraintChange()
    {
      // The delegate is copied to a local so that the null check and the call use the same
      // snapshot, even if a subscriber detaches in between.
      EventHandler<PropertyChangedEventArgs<CollectionConstraint<T>>> temp =
        DependentConstraintChanged;
      if (temp != null)
        temp( this,
          new PropertyChangedEventArgs<CollectionConstraint<T>>(
            TightestErrorConstraint_ ) );
    }

    /// <summary>
    /// The three dependence handlers ignore their arguments: any region or orientation change is
    /// reported as the same event with the current tightest error constraint.
    /// </summary>
    private void OutputRegionsTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
    {
        RaiseDependentConstraintChange();
    }

    private void OrientationTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<ImageOrientation> e)
    {
        RaiseDependentConstraintChange();
    }

    private void SourceRegionsTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
    {
        RaiseDependentConstraintChange();
    }
  }
  #endregion
}
