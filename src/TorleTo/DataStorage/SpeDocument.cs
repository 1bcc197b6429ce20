using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// The XML footer of a frame file (.spe), and the binary header that leads to it. The header
    /// is DataOffset bytes: the legacy frame width and height (int32) at 0 and 4, the footer's
    /// byte offset (int64) at FooterOffsetPosition and the file version (float32) at
    /// VersionPosition; the rest is zero. Frames follow from DataOffset, then the footer, whose
    /// elements are all in Namespace.
    /// </summary>
    public class SpeDocument
    {
        internal const int DataOffset = 4100;
        internal const int FooterOffsetPosition = 678;
        internal const int VersionPosition = 686;
        internal static readonly XNamespace Namespace = "http://www.vendor.example/spe/2009";

        internal SpeDocument(XDocument document)
        {
            Document = document;
        }

        internal XDocument Document { get; }

        internal XElement Root
        {
            get { return Document.Root; }
        }

        /// <summary>
        /// The named child of the root, added at the end when missing.
        /// </summary>
        internal XElement Section(string name)
        {
            XElement section = Root.Element(Namespace + name);
            if (section == null)
            {
                section = new XElement(Namespace + name);
                Root.Add(section);
            }
            return section;
        }

        /// <summary>
        /// A copy of the footer as an XmlDocument.
        /// </summary>
        public XmlDocument GetXmlDocument()
        {
            var xml = new XmlDocument();
            using (XmlReader reader = Document.CreateReader())
            {
                xml.Load(reader);
            }
            return xml;
        }

        /// <summary>
        /// Reads the footer the header points to. A file without a valid header or footer is not a
        /// frame file: InvalidDataException.
        /// </summary>
        internal static SpeDocument Read(Stream stream)
        {
            if (stream.Length < DataOffset)
                throw NotAFrameFile(null);
            var field = new byte[sizeof(long)];
            stream.Position = FooterOffsetPosition;
            stream.ReadExactly(field, 0, field.Length);
            long footerOffset = BitConverter.ToInt64(field, 0);
            if (footerOffset < DataOffset || footerOffset >= stream.Length)
                throw NotAFrameFile(null);

            XDocument document;
            stream.Position = footerOffset;
            try
            {
                document = XDocument.Load(stream);
            }
            catch (XmlException e)
            {
                throw NotAFrameFile(e);
            }
            XElement dataFormat = document.Root.Element(Namespace + "DataFormat");
            if (document.Root.Name != Namespace + "SpeFormat" || dataFormat == null || dataFormat.Element(Namespace + "DataBlock") == null)
                throw NotAFrameFile(null);
            return new SpeDocument(document);
        }

        private static InvalidDataException NotAFrameFile(Exception inner)
        {
            return new InvalidDataException("The file is not a frame file (no frame file header or XML footer).", inner);
        }

        /// <summary>
        /// Writes the header with no footer offset yet; the stream is left at the first frame.
        /// </summary>
        internal static void WriteHeader(Stream stream, Size legacySize, float version)
        {
            var header = new byte[DataOffset];
            BitConverter.GetBytes(legacySize.Width).CopyTo(header, 0);
            BitConverter.GetBytes(legacySize.Height).CopyTo(header, sizeof(int));
            BitConverter.GetBytes(version).CopyTo(header, VersionPosition);
            stream.Position = 0;
            stream.Write(header, 0, header.Length);
        }

        /// <summary>
        /// Appends the footer at the stream's position and enters its offset into the header.
        /// </summary>
        internal static void WriteFooter(Stream stream, XmlDocument footer)
        {
            long footerOffset = stream.Position;
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                footer.Save(writer);
            }
            stream.Position = FooterOffsetPosition;
            stream.Write(BitConverter.GetBytes(footerOffset), 0, sizeof(long));
            stream.Flush();
        }
    }
}
