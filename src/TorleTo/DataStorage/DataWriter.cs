using System;
using System.IO;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// A data file being written: PrepareDataWorkSpace writes what precedes the frames, Write
    /// appends frames, TearDownDataWorkSpace finishes and closes the file.
    /// </summary>
    public abstract class DataWriter
    {
        protected DataWriter(Stream stream)
        {
            Stream = stream;
        }

        protected Stream Stream { get; }

        protected long FramesWritten { get; private set; }

        /// <summary>
        /// Absolute time of timestamp zero; MinValue leaves each timestamp's own origin.
        /// </summary>
        public DateTimeOffset TimeStampOrigin { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// Appends frames frames of count bytes each, taken from data at offset.
        /// </summary>
        public void Write(byte[] data, int offset, int count, int frames)
        {
            Stream.Write(data, offset, count * frames);
            FramesWritten += frames;
        }

        public abstract void PrepareDataWorkSpace();

        /// <summary>
        /// Closes the file: 0 when no frame was written (nothing is finished, the caller drops the
        /// file), otherwise the file is finished and the number of frames written is returned.
        /// </summary>
        public abstract int TearDownDataWorkSpace();
    }
}
