using System;
using TorleTo.DataStorage.Metadata;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Where a file is written and who contributes to its footer: RegsDelegate supplies the
    /// registrations, EditSpeXml lets a host edit the footer just before it is written.
    /// </summary>
    public class DataFileStruct
    {
        public DataFileStruct(FileType type, string path, string fullFileName, string fileName, PixelDataFormat pixelFormat, bool uploadToNetwork, Update regsDelegate, EventHandler<EditSpeXmlEventArgs> editSpeXml)
        {
            FullFileName = fullFileName;
            RegsDelegate = regsDelegate;
            EditSpeXml = editSpeXml;
        }

        /// <summary>Full path of the file being written (the local temporary file of an upload).</summary>
        public string FullFileName { get; }
        public Update RegsDelegate { get; }
        public EventHandler<EditSpeXmlEventArgs> EditSpeXml { get; }
    }
}
