using System.Xml;

namespace TorleTo.DataStorage.Metadata
{
    /// <summary>
    /// XML a component asks the writer to put into one section of a file's footer. data is an
    /// XmlDocument (its root element) or an XmlDocumentFragment (its elements).
    /// </summary>
    public class Registration
    {
        public Registration()
        {
        }

        public WriteMode Mode { get; set; }
        public SectionType Type { get; set; }
        public string CallerID { get; set; }
        public Section Section { get; set; }
        public XmlNode data { get; set; }
    }
}
