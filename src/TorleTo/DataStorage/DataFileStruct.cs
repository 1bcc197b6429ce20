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
            Type = type;
            Path = path;
            FullFileName = fullFileName;
            FileName = fileName;
            PixelFormat = pixelFormat;
            UploadToNetwork = uploadToNetwork;
            RegsDelegate = regsDelegate;
            EditSpeXml = editSpeXml;
        }

        public FileType Type { get; }
        /// <summary>Folder of the final file.</summary>
        public string Path { get; }
        /// <summary>Full path of the file being written (the local temporary file of an upload).</summary>
        public string FullFileName { get; }
        public string FileName { get; }
        public PixelDataFormat PixelFormat { get; }
        public bool UploadToNetwork { get; }
        public Update RegsDelegate { get; }
        public EventHandler<EditSpeXmlEventArgs> EditSpeXml { get; }
    }
}
