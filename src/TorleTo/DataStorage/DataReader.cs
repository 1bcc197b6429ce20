using System.IO;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// An open data file being read.
    /// </summary>
    public class DataReader
    {
        internal DataReader(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; private set; }

        /// <summary>
        /// Releases the file; 0 when it was already released.
        /// </summary>
        public int TearDownDataWorkSpace()
        {
            if (Stream == null)
                return 0;
            Stream.Dispose();
            Stream = null;
            return 1;
        }
    }
}
