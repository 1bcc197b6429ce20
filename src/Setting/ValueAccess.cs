namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Zero means the access has not been set, so a default-constructed value is neither read-only
    /// nor read-write.
    /// </summary>
    public enum ValueAccess 
    {
        /// <summary>
        /// Setting element value has not been set or initialised.
        /// </summary>
        UninitializedEnum = 0,
        /// <summary>
        /// Setting element can only be read.
        /// </summary>
        ReadOnly,
        /// <summary>
        /// Setting element can both been read 
        /// or modified by the user.
        /// </summary>
        ReadWrite        
    }
}
