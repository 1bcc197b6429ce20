using System;
using System.Data;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Mask of flags to control if this setting should 
    /// detect changes in constraints, access and relevance.
    /// </summary>
    [Flags]
    public enum SettingDynamics
    {
        /// <summary>
        /// A bit mask; combine the members, e.g. Value | Constraint = 9 tracks value and constraint
        /// changes.
        /// </summary>
        None = 0,
        Value = 1,
        ValueAccess = 2,
        IsRelevant = 4,
        Constraint = 8
    }
}
