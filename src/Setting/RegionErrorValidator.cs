using System;
using System.Collections.Generic;
using System.Linq;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
	/// <summary>
	/// This class is validator to check if Source RegionsOfInterestSetting is appropriate for target RegionOfInterestCollection
	/// </summary>
	/// <strong>history: 2016-11-29	this class is created.</strong>
	internal class RegionErrorValidator : ISettingValidator, IDisposable
	{
		/// <summary>
		/// This class is constructor
		/// </summary>
		/// <param name="regions">Source region setting that user want to check if those settings are appropriate for target region</param>
		/// <strong>history: 2016-11-29	this class is created.</strong>
		public RegionErrorValidator(RegionsOfInterestSetting regions)
        {
            // Both lists are created before any check so that Clear() in IsValid can always empty
            // them.
            ErrorSettings = new List<Setting>();
            WarningSettings = new List<Setting>();
            sourceRegions_ = regions;
			SourceSetting = regions;
            InputRegions = regions.Value;
            // The handler keeps the wrapped setting in step with the raised value; Dispose removes
            // it, so an undisposed validator stays subscribed.
            sourceRegions_.TypedValueChangedForDependence += new EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>>(RegionsChanged);
        }
		/// <summary>
		/// this function is used to validate ui settings.
		/// </summary>
		/// <param name="value">Object variable but it is non-used</param>
		/// <returns>true : valid / false : not valid</returns>
		/// <strong>history: 2016-11-29	this class is created.</strong>
		public bool IsValid(object value)
        {
            // Each call starts from Errors.None with empty lists, so results from an earlier call
            // never carry over.
            Clear();

			// A count mismatch fails at once; the later index lookups into TargetRegions rely on
			// the two collections having equal counts.
			if (SourceSetting == null || InputRegions.Count != TargetRegions.Count)
			{
				ErrorType = Errors.RegionNotEqual;
				AddErrorSetting(sourceRegions_);
				return false;
			}

            // && binds tighter than ||, so a height mismatch counts even when the regions are
            // equal; width only counts for unequal regions. Sizes compare in binned pixels, e.g.
            // width 1024 at binning 2 gives 512.
            var rois1 = InputRegions.Where((roi, idx) =>
                        !roi.Equals(TargetRegions[idx]) &&
							roi.Width / roi.XBinning != TargetRegions[idx].Width / TargetRegions[idx].XBinning ||
							roi.Height / roi.YBinning != TargetRegions[idx].Height / TargetRegions[idx].YBinning);
            // With rotation errors enabled, a mismatch is reported with a rotation-specific error
            // type when it applies.
            if (ErrorFromRotation && rois1.Count() > 0)
            {
                // A region whose binned width matches the target's binned height and the other way
                // round fits only after a 90 degree rotation.
                var rois = InputRegions.Where((roi, idx) => !roi.Equals(TargetRegions[idx]) && (roi.Width / roi.XBinning == TargetRegions[idx].Height / TargetRegions[idx].YBinning &&
                    roi.Height / roi.YBinning == TargetRegions[idx].Width / TargetRegions[idx].XBinning));

                ErrorType = (rois.Count() > 0) ? Errors.RegionBetweenDirectionNotMatch : Errors.RegionNotEqual;
                AddErrorSetting(sourceRegions_);
                return false;
            }
            else if (rois1.Count() > 0)
            {
				ErrorType = Errors.RegionNotEqual;
				AddErrorSetting(sourceRegions_);
                return false;
            }

            return true;
        }
        internal void RegionsChanged(object sender, TorleTo.DataProcessing.PropertyChangedEventArgs<RegionOfInterestCollection> e)
        {
            if (!object.Equals(sourceRegions_.Value, e.Value))
            {
                sourceRegions_.Value = e.Value;
            }
            // InputRegions follows the source on every change.
            InputRegions = sourceRegions_.Value;
        }
		/// <summary>
		/// This function releases instance
		/// </summary>
		/// <strong>history: 2016-11-29	this class is created.</strong>
		public void Dispose()
		{
			sourceRegions_.TypedValueChangedForDependence -= new EventHandler<TorleTo.DataProcessing.PropertyChangedEventArgs<RegionOfInterestCollection>>(RegionsChanged);
		}
        public List<Setting> WarningSettings { get; private set; }
        public List<Setting> ErrorSettings { get; private set; }
        public Setting SourceSetting { get; private set; }
        public Errors ErrorType { get; private set; }
        public RegionOfInterestCollection TargetRegions { get; set; }
        public ImageOrientation InputOrientation { get; set; }
        public bool ErrorFromRotation { get; set; }
        private RegionsOfInterestSetting sourceRegions_;
        public RegionOfInterestCollection InputRegions { get; set; }
        /// <summary>
        /// Keeps ErrorSettings free of duplicates when the same setting fails more than once.
        /// </summary>
        private void AddErrorSetting(Setting setting)
        {
            if (ErrorSettings.Contains(setting))
            {
                return;
            }
            ErrorSettings.Add(setting);
        }
        private void Clear()
		{
			ErrorType = Errors.None;
                ErrorSettings.Clear();
                WarningSettings.Clear();
        }
    }
}
