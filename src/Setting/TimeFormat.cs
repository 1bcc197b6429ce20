using System.ComponentModel;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    ///  Specifies time formats.
    /// </summary>
    public enum TimeFormat
    {
        /// <summary>
        /// Hidden from editor completion; zero means no format has been chosen.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        UninitializedEnum = 0,
        ///<summary>
        /// 07:14:34 (24-hr clock)
        ///</summary>
        hh_mm_ss_24hr,
        ///<summary>
        /// 07:14:34AM (12-hr clock)
        ///</summary>
        hh_mm_ss_ampm,
    }
}
