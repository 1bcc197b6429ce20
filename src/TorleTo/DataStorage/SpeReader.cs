/*
 * Opens a frame file for reading and has SpeDocument.Read check its header and footer before
 * anything else is parsed. Once that check passes, the constructor turns the footer into frame
 * sets, the metadata and calibration elements, and a list of sensors. SpeImageData and Read both
 * position the one shared stream explicitly before they read, so no read depends on where the last
 * one stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// An open frame file: positional reads of its frames, and its XML footer (see SpeDocument).
    /// The file holds one frame set.
    /// </summary>
    public class SpeReader : TorleTo.DataStorage.DataReader
    {
        private static readonly XNamespace ns_ = SpeDocument.Namespace;

        /// <summary>
        /// FileShare.ReadWrite lets another handle keep writing the file while this reader has it
        /// open.
        /// </summary>
        public SpeReader(string fileName)
            : base(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            try
            {
                // If the check fails, the work space is torn down and the original exception is
                // rethrown.
                SpeDocument = SpeDocument.Read(Stream);
            }
            catch
            {
                TearDownDataWorkSpace();
                throw;
            }
            XElement root = SpeDocument.Root;
            // Each top-level DataBlock becomes one FrameSetInfo. Read has already required at
            // least one, so FrameSets[0] always exists.
            FrameSets = root.Element(ns_ + "DataFormat").Elements(ns_ + "DataBlock").Select(ReadFrameSet).ToList();
            MetaFormatData = root.Element(ns_ + "MetaFormat");
            Calibration = root.Element(ns_ + "Calibrations");
            // A missing Calibrations element gives an empty list. A missing attribute makes the
            // explicit int cast throw. Note that CCDInfo takes height before width.
            SensorInformations = (Calibration == null) ? new List<CCDInfo>() :
                Calibration.Elements(ns_ + "SensorInformation").Select(s => new CCDInfo((int)s.Attribute("height"),
                    (int)s.Attribute("width"), Parse<ImageOrientation>(s.Attribute("orientation")), (int)s.Attribute("id"))).ToList();
            ImageData = new SpeImageData(this);
        }

        /// <summary>
        /// Reads count bytes from the file's byte filePosition.
        /// </summary>
        public void Read(byte[] data, long filePosition, int count)
        {
            // ReadExactly throws EndOfStreamException when fewer than count bytes remain after
            // filePosition.
            Stream.Position = filePosition;
            Stream.ReadExactly(data, 0, count);
        }

        public void Close()
        {
            TearDownDataWorkSpace();
        }

        public IList<FrameSetInfo> FrameSets { get; }
        public SpeImageData ImageData { get; }
        /// <summary>The MetaFormat element: MetaBlock elements describing frame trailers, by id.</summary>
        public XElement Formats
        {
            // Formats and MetaFormatData return the same element.
            get { return MetaFormatData; }
        }
        /// <summary>The MetaFormat element, or null when the frames carry no trailer.</summary>
        public XElement MetaFormatData { get; }
        /// <summary>The Calibrations element: SensorInformation and FrameMapping elements.</summary>
        public XElement Calibration { get; }
        /// <summary>The sensors of the SensorInformation elements: id, active area, orientation.</summary>
        public IList<CCDInfo> SensorInformations { get; }
        public SpeDocument SpeDocument { get; }

        /// <summary>
        /// The trailer layout of a frame set, from its first metadata block.
        /// </summary>
        internal MetadataBlockFormat GetMetadataBlockFormat(FrameSetInfo frameSet)
        {
            // Only the first id in the frame set's metaFormat list is looked up. For example,
            // metaFormat="1" picks MetaBlock id="1". No ids, no MetaFormat element, or no matching
            // block all give Empty.
            XElement block = (frameSet.MetaFormatIDs.Count == 0 || MetaFormatData == null) ? null :
                MetaFormatData.Elements(ns_ + "MetaBlock").FirstOrDefault(b => (long)b.Attribute("id") == frameSet.MetaFormatIDs[0]);
            if (block == null)
                return MetadataBlockFormat.Empty;

            var formats = new List<MetadataFormat>();
            foreach (XElement field in block.Elements())
            {
                string component = (string)field.Attribute("component");
                // Elements with any other name are skipped, so the result lists only the
                // recognised fields, in document order.
                switch (field.Name.LocalName)
                {
                    case "TimeStamp":
                        formats.Add(new TimeStampMetadataFormat((string)field.Attribute("event"), (long)field.Attribute("resolution"),
                            XmlConvert.ToDateTimeOffset((string)field.Attribute("absoluteTime"))));
                        break;
                    case "FrameTrackingNumber":
                        formats.Add(MetadataFormat.FrameTrackingNumber);
                        break;
                    case "GateTracking":
                        // Any component other than "Delay", including a missing one, is read as
                        // the gate width.
                        formats.Add(component == "Delay" ? MetadataFormat.GateTrackingDelay : MetadataFormat.GateTrackingWidth);
                        break;
                    case "ModulationTracking":
                        formats.Add(MetadataFormat.ModulationTrackingPhase);
                        break;
                }
            }
            return new MetadataBlockFormat(formats);
        }

        private static FrameSetInfo ReadFrameSet(XElement frames)
        {
            // The DataBlock children nested in a frame-set DataBlock are its regions, and each
            // region has its own id and metaFormat list.
            List<RegionInfo> regions = frames.Elements(ns_ + "DataBlock").Select(r => new RegionInfo((long)r.Attribute("id"),
                new RegionOfInterest((int)r.Attribute("x"), (int)r.Attribute("width"), (int)r.Attribute("xBinning"),
                    (int)r.Attribute("y"), (int)r.Attribute("height"), (int)r.Attribute("yBinning")),
                Ids(r.Attribute("metaFormat")))).ToList();
            // The stride read here is the byte distance between frames that SpeImageData uses to
            // locate a frame.
            return new FrameSetInfo((long)frames.Attribute("id"), (long)frames.Attribute("count"), Parse<PixelDataFormat>(frames.Attribute("pixelFormat")),
                (int)frames.Attribute("size"), (int)frames.Attribute("stride"), Ids(frames.Attribute("metaFormat")), regions);
        }

        /// <summary>
        /// A space-separated list of ids; empty when the attribute is absent.
        /// </summary>
        private static IList<long> Ids(XAttribute ids)
        {
            // For example, "1  2" gives [1, 2], because RemoveEmptyEntries drops the empty entry
            // between the two spaces.
            return (ids == null) ? new List<long>() :
                ids.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(XmlConvert.ToInt64).ToList();
        }

        private static T Parse<T>(XAttribute value) where T : struct
        {
            // Enum.Parse is case-sensitive, and any alias name of PixelDataFormat parses to the
            // same value. An unknown name throws ArgumentException.
            return (T)Enum.Parse(typeof(T), value.Value);
        }
    }
}
