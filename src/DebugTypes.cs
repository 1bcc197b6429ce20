using System;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Compiler listings to write; Diagnostics tests these bits against its diagnostic mode.
    /// </summary>
    [Flags]
    internal enum DebugTypes
    {
        DEBUG_SRC_CODE = 1,
        DEBUG_SYMBL_TBL = 2,
        DEBUG_P_CODE = 4,
    }
}
