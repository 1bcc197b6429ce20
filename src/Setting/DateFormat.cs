/*
 * Zero, the enum's default value, is hidden from editor completion; real formats start at one.
 */
using System.ComponentModel;

namespace TorleTo.DataProcessing.Setting
{
    public  enum DateFormat
    {
        [EditorBrowsable(EditorBrowsableState.Never)]
        UninitializedEnum = 0,
        yyyy_mm_dd,
        yyyy_Month_dd,
        dd_mm_yyyy,
        dd_Month_yyyy,
        mm_dd_yyyy,
        Month_dd_yyyy
    }
}
