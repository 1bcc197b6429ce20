using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TorleTo.DataStorage.Metadata;
using TorleTo.SensingDevices;

namespace TorleTo.DataStorage
{
    /// <summary>
    /// Writes a frame file (see SpeDocument): a new footer, or a copy of an input file's footer
    /// (post-processing) whose frame, trailer and sensor descriptions are rewritten for the
    /// frames written. At teardown the Update delegate's registrations are applied and EditSpeXml
    /// is raised before the footer is written. While frames are written, the footer is kept in
    /// a backup file beside the file.
    /// </summary>
    public class SpeWriter : TorleTo.DataStorage.DataWriter
    {
        private static readonly XNamespace ns_ = SpeDocument.Namespace;

        private readonly FrameInfo info_;
        private readonly DataFileStruct fileStruct_;
        private readonly MonotonicDetector componentTracking_;
        private readonly SpeDocument footer_;
        private string backupPath_ = string.Empty;

        public SpeWriter(Stream stream, FrameInfo info, DataFileStruct fileStruct, float version, MonotonicDetector componentTracking)
            : this(stream, new XDocument(new XElement(ns_ + "SpeFormat", new XAttribute("version", XmlConvert.ToString(version)))), info, fileStruct, componentTracking)
        {
        }

        public SpeWriter(Stream stream, XmlDocument speXml, FrameInfo info, DataFileStruct fileStruct, MonotonicDetector componentTracking)
            : this(stream, XDocument.Parse(speXml.OuterXml), info, fileStruct, componentTracking)
        {
        }

        private SpeWriter(Stream stream, XDocument footer, FrameInfo info, DataFileStruct fileStruct, MonotonicDetector componentTracking)
            : base(stream)
        {
            footer_ = new SpeDocument(footer);
            info_ = info;
            fileStruct_ = fileStruct;
            componentTracking_ = componentTracking;
        }

        public string FileName
        {
            get { return fileStruct_.FullFileName; }
        }

        /// <summary>
        /// The footer's backup while frames are being written; empty otherwise.
        /// </summary>
        public string GetBackupSpeXmlPath()
        {
            return backupPath_;
        }

        public override void PrepareDataWorkSpace()
        {
            Describe();
            SpeDocument.WriteHeader(Stream, info_.LegacySize, (float)footer_.Root.Attribute("version"));
            backupPath_ = FileName + ".xml";
            footer_.Document.Save(backupPath_);
        }

        public override int TearDownDataWorkSpace()
        {
            try
            {
                if (FramesWritten == 0)
                    return 0;
                Describe();
                var registrations = new List<Registration>();
                if (fileStruct_.RegsDelegate != null)
                    fileStruct_.RegsDelegate(registrations);
                foreach (Registration registration in registrations)
                    Apply(registration);

                XmlDocument footer = footer_.GetXmlDocument();
                if (fileStruct_.EditSpeXml != null)
                    fileStruct_.EditSpeXml(this, new EditSpeXmlEventArgs(footer));
                SpeDocument.WriteFooter(Stream, footer);
                return (int)FramesWritten;
            }
            finally
            {
                Stream.Dispose();
                if (backupPath_.Length > 0)
                    File.Delete(backupPath_);
                backupPath_ = string.Empty;
            }
        }

        /// <summary>
        /// (Re)writes the frame set, its trailer's metadata block and the sensor information.
        /// </summary>
        private void Describe()
        {
            bool trailer = info_.Stride > info_.Size;
            var frames = new XElement(ns_ + "DataBlock", new XAttribute("type", "Frame"), new XAttribute("id", 1), new XAttribute("count", FramesWritten),
                new XAttribute("pixelFormat", info_.PixelFormat), new XAttribute("size", info_.Size), new XAttribute("stride", info_.Stride),
                trailer ? new XAttribute("metaFormat", 1) : null);
            int id = 1;
            foreach (RegionOfInterest region in Regions())
            {
                frames.Add(new XElement(ns_ + "DataBlock", new XAttribute("type", "Region"), new XAttribute("id", id++),
                    new XAttribute("x", region.X), new XAttribute("y", region.Y), new XAttribute("width", region.Width), new XAttribute("height", region.Height),
                    new XAttribute("xBinning", region.XBinning), new XAttribute("yBinning", region.YBinning)));
            }
            footer_.Root.Elements(ns_ + "DataFormat").Remove();
            footer_.Root.Elements(ns_ + "MetaFormat").Remove();
            footer_.Root.AddFirst(new XElement(ns_ + "DataFormat", frames), trailer ? new XElement(ns_ + "MetaFormat", MetaBlock()) : null);

            XElement calibrations = footer_.Section("Calibrations");
            calibrations.Elements(ns_ + "SensorInformation").Remove();
            CCDInfo sensor = info_.CCDInformation;
            calibrations.AddFirst(new XElement(ns_ + "SensorInformation", new XAttribute("id", sensor.Id),
                new XAttribute("width", sensor.Width), new XAttribute("height", sensor.Height), new XAttribute("orientation", sensor.Orientation)));
        }

        /// <summary>
        /// The sensor regions, or the region sizes stacked from the top when only they are known.
        /// </summary>
        private IEnumerable<RegionOfInterest> Regions()
        {
            if (info_.RegionsOfInterest != null)
                return info_.RegionsOfInterest;
            var regions = new List<RegionOfInterest>();
            int y = 0;
            foreach (RegionDataFormat format in info_.RegionFormats)
            {
                regions.Add(new RegionOfInterest(0, format.Width, 1, y, format.Height, 1));
                y += format.Height;
            }
            return regions;
        }

        /// <summary>
        /// The trailer's fields in their order: exposure timestamps, frame-tracking number, gate
        /// values, modulation values.
        /// </summary>
        private XElement MetaBlock()
        {
            var block = new XElement(ns_ + "MetaBlock", new XAttribute("id", 1));
            foreach (TimeStamp stamp in info_.TimeStamps.Where(t => t.Tag == "ExposureStarted" || t.Tag == "ExposureEnded"))
            {
                block.Add(new XElement(ns_ + "TimeStamp", new XAttribute("event", stamp.Tag), new XAttribute("type", "Int64"),
                    new XAttribute("bitDepth", stamp.BitDepth), new XAttribute("resolution", stamp.Resolution),
                    new XAttribute("absoluteTime", (TimeStampOrigin == System.DateTimeOffset.MinValue) ? stamp.dateTimeOffset : TimeStampOrigin)));
            }
            if (info_.Tracking.Enabled)
                block.Add(new XElement(ns_ + "FrameTrackingNumber", new XAttribute("type", "Int64"), new XAttribute("bitDepth", info_.Tracking.BitDepth)));
            AddTracking(block, "GateTracking", info_.GateTrackingComponents);
            AddTracking(block, "ModulationTracking", info_.ModulationTrackingComponents);
            return block;
        }

        private void AddTracking(XElement block, string name, List<TrackingComponent> components)
        {
            foreach (TrackingComponent component in components.Where(c => c.Enabled))
            {
                bool? monotonic = (componentTracking_ == null) ? null : componentTracking_.IsMonotonic(component);
                block.Add(new XElement(ns_ + name, new XAttribute("component", component.Tag), new XAttribute("type", component.Type),
                    new XAttribute("bitDepth", component.BitDepth), monotonic.HasValue ? new XAttribute("monotonic", monotonic.Value ? "True" : "False") : null));
            }
        }

        /// <summary>
        /// DataHistory: the caller's DataHistory element is emptied (Replace) or kept (Update),
        /// or added, and receives the registration's elements. Frame: FrameMapping elements under
        /// Calibrations; Replace drops the old ones first, each new one takes the place and id of
        /// an old one of the same kind or is added with the next id.
        /// </summary>
        private void Apply(Registration registration)
        {
            XmlNode data = (registration.data is XmlDocument) ? ((XmlDocument)registration.data).DocumentElement : registration.data;
            List<XElement> elements = ((data is XmlElement) ? new[] { (XmlElement)data } : data.ChildNodes.OfType<XmlElement>()).Select(Import).ToList();

            if (registration.Section == Section.DataHistory)
            {
                XElement histories = footer_.Section("DataHistories");
                XElement history = histories.Elements(ns_ + "DataHistory").FirstOrDefault(h => (string)h.Attribute("caller") == registration.CallerID);
                if (history == null)
                {
                    history = new XElement(ns_ + "DataHistory", new XAttribute("caller", registration.CallerID));
                    histories.Add(history);
                }
                else if (registration.Mode == WriteMode.Replace)
                {
                    history.RemoveNodes();
                }
                history.Add(elements);
                return;
            }

            XElement calibrations = footer_.Section("Calibrations");
            if (registration.Mode == WriteMode.Replace)
                calibrations.Elements(ns_ + "FrameMapping").Remove();
            foreach (XElement mapping in elements)
            {
                XElement old = calibrations.Elements(ns_ + "FrameMapping").FirstOrDefault(m => MappingKind(m) == MappingKind(mapping));
                if (old != null)
                {
                    mapping.SetAttributeValue("id", (string)old.Attribute("id"));
                    old.ReplaceWith(mapping);
                }
                else
                {
                    mapping.SetAttributeValue("id", calibrations.Elements(ns_ + "FrameMapping").Select(m => (int)m.Attribute("id")).DefaultIfEmpty(0).Max() + 1);
                    calibrations.Add(mapping);
                }
            }
        }

        /// <summary>
        /// The element as LINQ to XML, without declarations of the footer's own namespace (the
        /// footer declares it once).
        /// </summary>
        private static XElement Import(XmlElement element)
        {
            XElement imported = XElement.Parse(element.OuterXml);
            imported.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration && a.Value == ns_.NamespaceName).Remove();
            return imported;
        }

        /// <summary>
        /// What a FrameMapping holds: its information element and that element's event or
        /// component, e.g. "TimeStampInformation/ExposureStarted".
        /// </summary>
        private static string MappingKind(XElement mapping)
        {
            XElement information = mapping.Elements().FirstOrDefault();
            return (information == null) ? string.Empty :
                information.Name.LocalName + "/" + (string)(information.Attribute("event") ?? information.Attribute("component"));
        }
    }
}
