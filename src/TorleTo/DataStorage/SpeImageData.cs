using System;
using System.IO;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The frames of an open frame file.
    /// </summary>
    public class SpeImageData
    {
        private readonly SpeReader reader_;

        internal SpeImageData(SpeReader reader)
        {
            reader_ = reader;
        }

        /// <summary>
        /// Calls frameProcessor with the file positioned at the start of frame frameId (from 0),
        /// the frame set the frame belongs to, and frameId.
        /// </summary>
        public void ProcessFrame(Func<Stream, FrameSetInfo, long, bool> frameProcessor, long frameId)
        {
            FrameSetInfo frameSet = reader_.FrameSets[0];
            reader_.Stream.Position = SpeDocument.DataOffset + frameId * frameSet.Stride;
            frameProcessor(reader_.Stream, frameSet, frameId);
        }
    }
}
