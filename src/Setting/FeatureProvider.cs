namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Zero means no source is set; a default value is neither hardware nor software.
    /// </summary>
    public enum FeatureProvider
    {
        /// <summary>
        /// Setting element value has not been set or initialised.
        /// </summary>
        UninitializedEnum = 0,

        /// <summary>
        /// Setting element value is based on hardware control.
        /// This can called Requested Value or Result Value
        /// depending on the type of setting.
        /// </summary>
        Hardware,
        
        /// <summary>
        /// Setting element value is based on a Windows Setting Test Read file.
        /// This can called Requested Value or Result Value
        /// depending on the type of setting.
        /// </summary>
        Software
    }
}
