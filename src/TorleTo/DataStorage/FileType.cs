namespace TorleTo.DataStorage
{
    /// <summary>
    /// How a data file being written came about.
    /// </summary>
    public enum FileType
    {
        /// <summary>A new file made by the writer.</summary>
        Created = 0,
    }
}
