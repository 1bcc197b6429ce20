namespace TorleTo.DataStorage
{
    /// <summary>
    /// Why the format of a data file could not be read.
    /// </summary>
    public enum DataFileInfoError
    {
        None = 0,
        /// <summary>No file exists at the path.</summary>
        FileNotFound = 1,
        /// <summary>The file could not be read, or it is not a frame file.</summary>
        InvalidFile = 2,
    }
}
