using System.Xml;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Raised just before a frame file's XML footer is written; a handler may edit Document.
    /// </summary>
    public class EditSpeXmlEventArgs : System.EventArgs
    {
        public EditSpeXmlEventArgs(XmlDocument document)
        {
            Document = document;
        }

        public XmlDocument Document { get; }
    }
}
