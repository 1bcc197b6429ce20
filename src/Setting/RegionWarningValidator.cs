using System;
using System.Collections.Generic;
using System.Linq;

using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    internal class RegionWarningValidator : ISettingValidator, IDisposable
    {
        private RegionsOfInterestSetting sourceRegions_;

        private bool UseSoftwareBinRules_; // Use to bypass the Use Software Binning Validation rule.
        private bool UseRegionRules_;   // Use to turn of all Region Validation.

        private bool sourceRegionsOnce_;

        /// <summary> Target regions for use in Region rule testing </summary>
        private RegionOfInterestCollection TargetRegions_;

        public RegionWarningValidator(RegionsOfInterestSetting regions, bool useRegionRules = false, bool useSoftwareBinRules = false)
        {
            ErrorSettings = new List<Setting>();
            WarningSettings = new List<Setting>();

            sourceRegions_ = regions;
            SourceSetting = regions;

            InputRegions = regions.Value;
            sourceRegions_.TypedValueChangedForDependence += new EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>>(SourceRegionsChanged);

            UseRegionRules_ = useRegionRules;
            UseSoftwareBinRules_ = useSoftwareBinRules;
        }

        public bool IsValid(object value)
        {
            Clear();

            // A null or empty input is always a warning, even when region rules are off.
            if (InputRegions == null || InputRegions.Count == 0)
            {
                WarningType = Warnings.NoRegions;
                
                AddWarningSetting(SourceSetting);

                return false;
            }

            if (UseRegionRules_)
            {
                // TargetRegions must have been assigned before this check, otherwise the
                // comparison throws on a null collection.
                if ((InputRegions.Count != TargetRegions.Count))
                {
                    WarningType = Warnings.RegionsDoNotMatch;

                    AddWarningSetting(SourceSetting);

                    return false;
                }

                if (UseSoftwareBinRules_)
                {
                    if(TargetRegions.IsBinned)
                    {
                        WarningType = Warnings.NoBinning;

                        AddWarningSetting(SourceSetting);

                        return false;
                    }
                }
                else // No need to perfom these checks if binning is not allowed.
                {
                    // Flags regions that differ but have the same binned size in both directions.
                    // Regions that differ in binned size are not flagged here.
                    var differences = InputRegions.Where((roi, idx) => !roi.Equals(TargetRegions[idx]) &&
                                                                  roi.Width/roi.XBinning == TargetRegions[idx].Width/TargetRegions[idx].XBinning &&
                                                                  roi.Height/roi.YBinning == TargetRegions[idx].Height/TargetRegions[idx].YBinning);
                    if ((differences.Count() > 0))
                    {
                        WarningType = Warnings.RegionsDoNotMatch;

                        AddWarningSetting(SourceSetting);

                        return false;
                    }

                }
            }

            return true;
        }

        /// <summary>
        /// The first differing value is copied to InputRegions, and later changes update only the
        /// setting. Any null value is ignored.
        /// </summary>
        private void SourceRegionsChanged(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
        {
            if (e.Value == null || sourceRegions_.Value == null)
            {
                return;
            }

            if (!sourceRegions_.Value.Equals(e.Value))
            {
                sourceRegions_.Value = e.Value;

                if (!sourceRegionsOnce_)
                {
                    sourceRegionsOnce_ = true;

                    InputRegions = e.Value;
                }
            }
        }

        private void Clear()
        {
            WarningType = Warnings.None;
            ErrorSettings.Clear();
            WarningSettings.Clear();
        }

        /// <summary>
        /// Warnings are added to ErrorSettings, which keeps the list free of duplicates.
        /// WarningSettings is only ever cleared.
        /// </summary>
        private void AddWarningSetting(Setting setting)
        {
            if (ErrorSettings.Contains(setting))
            {
                return;
            }
            ErrorSettings.Add(setting);
        }


        /// <summary>
        /// Gets or sets the orientation of the image.
        /// </summary>
        public ImageOrientation InputOrientation { get; set; }

        /// <summary>
        /// Gets or sets the collection of regions of interest.
        /// </summary>
        public RegionOfInterestCollection InputRegions { get; set; }

        /// <summary>
        /// A collection of settings that responded to the warning.
        /// </summary>
        public List<Setting> ErrorSettings { get; private set; }

        /// <summary>
        /// A collection of settings that responded to the warning.
        /// </summary>
        public List<Setting> WarningSettings { get; private set; }

        /// <summary>
        /// This is actual type of the specific setting to which the validator is applied.
        /// </summary>
        public Setting SourceSetting { get; private set; }

        public Warnings WarningType { get; private set; }

        /// <summary>
        /// Gets or sets the collection of regions of interest.
        /// </summary>
        /// <remarks>
        /// This property cannot be accessible in non region rules.
        /// </remarks>
        public RegionOfInterestCollection TargetRegions
        {
            get
            {
                // Both get and set throw unless the validator was built with region rules enabled.
                if (!UseRegionRules_)
                {
                    throw new ArgumentException("RegionWarningValidator::TargetRegions - Invalid parameter in non region rules");
                }

                return TargetRegions_;
            }
            set 
            {
                if (!UseRegionRules_)
                {
                    throw new ArgumentException("RegionWarningValidator::TargetRegions - Invalid parameter in non region rules");
                }

                TargetRegions_ = value; 
            }
        }

        public void Dispose()
        {
            sourceRegions_.TypedValueChangedForDependence -= new EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>>(SourceRegionsChanged);
        }
    }
}
