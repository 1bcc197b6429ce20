namespace TorleTo.DataProcessing
{
    internal static class EnumerableUtils
    {
        #region Statics

        #region NumberOfFramesToRead

        /// <summary>
        /// Number of Frames to read, where total frame size , the frame size of the file and the frames to store,
        /// the user intended to store
        /// </summary>
        /// <param name="totalFrameSize">Total Frame size</param>
        /// <param name="framesToStore">User Feeded number of frames to store</param>
        /// <returns>number of frames to read according to the totalframesize and frames user written</returns>
        internal static int NumberOfFramesToRead(int totalFrameSize, long framesToStore)
        {
            // A frame of 1 MB or more is read alone.
            if (totalFrameSize >= BufferSize)
            {
                return 1;
            }
            // Whole frames that fit in the buffer, capped by the frames left; zero frames left
            // returns 0.
            int numberOfFramesToRead = BufferSize / totalFrameSize;
            if (numberOfFramesToRead > framesToStore)
            {
                return (int)framesToStore;
            }
            return numberOfFramesToRead;
        }

        #endregion

        #region BufferSize

        /// <summary>
        /// Gets the buffer size for file reading
        /// </summary>
        internal static int BufferSize
        {
            get { return 1048576; /*1MB*/}
        }

        #endregion

        #endregion
    }
}
