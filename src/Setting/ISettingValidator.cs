using System.Collections.Generic;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Validates a value for SourceSetting and lists the settings that give errors or warnings.
    /// </summary>
    public interface ISettingValidator
    {
        /// <summary>
        /// Determines whether the specified value is valid.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        bool IsValid(object value);

        /// <summary>
        /// The setting whose value is being checked.
        /// </summary>
        Setting SourceSetting { get; }
        /// <summary>
        /// Settings involved in error results.
        /// </summary>
        List<Setting> ErrorSettings { get; }
        /// <summary>
        /// Settings involved in warning results.
        /// </summary>
        List<Setting> WarningSettings { get; }
        /// <summary>
        /// The input regions and orientation are set by the caller so that checks can compare
        /// against them.
        /// </summary>
        RegionOfInterestCollection InputRegions { get; set; }
        ImageOrientation InputOrientation { get; set; }
    }
}
