namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Frames read from a data file.
    /// </summary>
    public sealed class DataFileDataSource : DataProcessSource
    {
        public DataFileDataSource(string dataFileFullPath)
        {
            DataFileFullPath = dataFileFullPath;
        }

        public string DataFileFullPath { get; private set; }
    }
}
