/*
 * Reads one frame of a reference data file into a new single-frame work item whose format is built
 * from the file's own frame and sensor formats.
 */
using System;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;
using System.IO;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// This Class holds objects and methods for using a reference file in the data worker.
    /// </summary>
    class DataWorkerReferenceFile
    {
        internal DataWorkerReferenceFile(string filename)
        {
            // Null or empty names are rejected at construction, so FileName is always set.
            if (string.IsNullOrEmpty(filename))
                throw new ArgumentNullException("Reference file name is null");
            FileName = filename;
        }

        public string FileName
        {
            get;
            private set;
        }

        internal DataWorkItem GetDataWorkItemReference(int id, int frameNumber = 0)
        {
            DataFileInfo referenceInfo;
            var result = DataFileInfo.TryCreate(FileName, out referenceInfo);
            if (result != DataFileInfoError.None)
            {
                throw new ArgumentException("Prepare-Invalid spe file " + FileName);
            }
            // Frames count from zero, so a file with 4 frames accepts frameNumber 0 to 3.
            if (frameNumber >= referenceInfo.Frames)
            {
                throw new ArgumentOutOfRangeException("The frameNumber is out of bounds!");
            }
            RouteDataFormat refDataFormat = new RouteDataFormat(referenceInfo.FrameFormat,
                FrameFlow.Normal, referenceInfo.SensorFormat);
            DataWorkItem refDataWorkItem = DataWorkItem.Create(id, refDataFormat, 1);
            using (var speReferenceStream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                // The wanted frame lies one stride per earlier frame past the data start; with a
                // stride of 2048, frame 3 starts 6144 past SpeDocument.DataOffset.
                long offset = frameNumber * refDataFormat.FrameFormat.Stride;
                speReferenceStream.Seek(SpeDocument.DataOffset + offset, SeekOrigin.Begin);
                speReferenceStream.Read(refDataWorkItem.Data, 0, refDataWorkItem.Data.Length);
            }
            return refDataWorkItem;
        }
    }
}
