using System.Collections.Generic;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
  public partial class GenericCollectionConstraintsManagerImplementor<T>
  {
    /// <summary>
    /// Unsubscribes from the settings bound by HandleSoftwareBinningConstraint and releases its
    /// validators; nothing is bound for other settings.
    /// </summary>
    public void Dispose()
    {
      if (sourceRegions_ != null)
        sourceRegions_.TypedValueChangedForDependence -= SourceRegionsTypedValueChangedForDependence;
      if (targetRegions_ != null)
      {
        targetRegions_.TypedValueChangedForDependence -= TargetRegionsChanged;
        targetRegions_.TypedValueChangedForDependence -= OutputRegionsTypedValueChangedForDependence;
      }
      if (orientationSetting_ != null)
        orientationSetting_.TypedValueChangedForDependence -= OrientationTypedValueChangedForDependence;
      if (regionErrorValidator_ != null)
        regionErrorValidator_.Dispose();
      if (regionWarningValidator_ != null)
        regionWarningValidator_.Dispose();
    }

    /// <summary>
    /// Binds the readout regions (source), the experiment's resultant regions (target) and the
    /// result orientation, and replaces the plain constraints by ones that check the source
    /// regions against the target regions (error) and that the target has regions (warning).
    /// </summary>
    private void HandleSoftwareBinningConstraint(Dictionary<string, Setting> settings)
    {
      sourceRegions_ = (RegionsOfInterestSetting)settings["Camera.ReadoutControl.RegionsOfInterest.Result"];
      targetRegions_ = (RegionsOfInterestSetting)settings["Camera.Acquisition.ResultantRegionsOfInterestFromExperiment"];
      orientationSetting_ = (CollectionSetting<ImageOrientation>)settings["Camera.Experiment.Acquisition.Orientation.Result"];

      sourceRegions_.TypedValueChangedForDependence += SourceRegionsTypedValueChangedForDependence;
      targetRegions_.TypedValueChangedForDependence += TargetRegionsChanged;
      targetRegions_.TypedValueChangedForDependence += OutputRegionsTypedValueChangedForDependence;
      orientationSetting_.TypedValueChangedForDependence += OrientationTypedValueChangedForDependence;

      inputRegions_ = sourceRegions_.Value;
      outputRegions_ = targetRegions_.Value;

      BuildSoftwareBinningConstraint(dataTypeCollection_);

      regionErrorValidator_.TargetRegions = outputRegions_;
      regionErrorValidator_.InputOrientation = orientationSetting_.Value;
      regionWarningValidator_.InputOrientation = orientationSetting_.Value;

      RaiseDependentConstraintChange();
    }

    /// <summary>
    /// Keeps the error validator's target in step with the target regions setting; subscribed
    /// before the handler that raises the dependent constraint change.
    /// </summary>
    private void TargetRegionsChanged(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
    {
      outputRegions_ = e.Value;
      regionErrorValidator_.TargetRegions = outputRegions_;
    }
  }
}
