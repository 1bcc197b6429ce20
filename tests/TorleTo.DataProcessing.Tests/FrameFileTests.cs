/*
 * Writes a two-region, time-stamped, frame-tracked layout of random frames through SpeWriter and
 * checks the footer that post-processes read and extend. A file can be written in two forms: as a
 * new file, or in the post-process form seeded with an earlier file's footer XML. Sections are
 * added through the Update callback's registrations. The footer is then read back through
 * OutputFilePostProcess and SpeReader. The second test pins the error codes and exceptions for a
 * missing file, a non-frame file, and a write with no frames. Each test instance works in its own
 * temporary folder, created in the constructor and deleted with its contents on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TorleTo.DataStorage;
using TorleTo.DataStorage.Metadata;
using TorleTo.SensingDevices;
using Xunit;
using FileInfo = TorleTo.DataStorage.FileInfo;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The frame file's footer as the post-processes read and extend it, and the errors callers
    /// check for a missing or foreign file.
    /// </summary>
    public class FrameFileTests : IDisposable
    {
        /// <summary>
        /// Used both to build the registration XML and to look up footer elements, so lookups such
        /// as Element(ns_ + "Calibrations") depend on the footer using this namespace.
        /// </summary>
        private static readonly XNamespace ns_ = "http://www.vendor.example/spe/2009";
        /// <summary>
        /// The ExposureStarted stamp's absolute time; the mapping strings spell the same instant
        /// literally, and the first test expects AbsoluteTime to equal this value.
        /// </summary>
        private static readonly DateTimeOffset origin_ = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2));

        // Two regions, the second binned 2x1: 8x4 + 4x4 pixels of 2 bytes = 96 bytes, then a
        // trailer of an ExposureStarted stamp and a frame-tracking number = 112 bytes a frame.
        private static readonly RegionOfInterestCollection regions_ = new RegionOfInterestCollection(new[]
        {
            new RegionOfInterest(0, 8, 1, 0, 4, 1),
            new RegionOfInterest(0, 8, 2, 4, 4, 1),
        });
        /// <summary>
        /// Frames = 3 matches the three comma-separated values each frame mapping carries, for
        /// example "1,2,3".
        /// </summary>
        private const int Size = 96, Stride = 112, Frames = 3;

        private readonly string dir_ = Path.Combine(Path.GetTempPath(), "FrameFileTests-" + Guid.NewGuid().ToString("N"));

        public FrameFileTests()
        {
            Directory.CreateDirectory(dir_);
        }

        public void Dispose()
        {
            Directory.Delete(dir_, true);
        }

        private static FrameInfo NewFrameInfo()
        {
            var info = new FrameInfo { RegionsOfInterest = regions_, Size = Size, Stride = Stride, ReadoutStride = Stride, Count = Frames, PixelFormat = PixelDataFormat.UInt16 };
            // Both regions span 8 columns and together cover rows 0-3 and 4-7, so an 8x8 sensor
            // holds them exactly.
            info.CCDInformation.Width = 8;
            info.CCDInformation.Height = 8;
            info.TimeStamps = new List<TimeStamp> { new TimeStamp("ExposureStarted", 1000000, 64, origin_) };
            info.Tracking.Enabled = true;
            info.Tracking.BitDepth = 64;
            return info;
        }

        private static byte[] FrameBytes()
        {
            var data = new byte[Frames * Stride];
            // A fixed seed keeps the bytes repeatable; no test inspects the pixel or trailer
            // values, only the footer.
            new Random(4).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Writes the frames through SpeWriter, the new-file form or (with input) the
        /// post-process form, and returns what TearDownDataWorkSpace returned.
        /// </summary>
        private int Write(string path, byte[] data, int frames, Update update, EventHandler<EditSpeXmlEventArgs> edit = null, XmlDocument input = null)
        {
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var fileStruct = new DataFileStruct(FileType.Created, dir_, path, Path.GetFileName(path), PixelDataFormat.UInt16, false, update, edit);
            // The second constructor takes the earlier file's footer as an XmlDocument, which
            // makes this the post-process form of the write.
            SpeWriter writer = (input == null) ? new SpeWriter(stream, NewFrameInfo(), fileStruct, 3.0f, null)
                                               : new SpeWriter(stream, input, NewFrameInfo(), fileStruct, null);
            writer.PrepareDataWorkSpace();
            for (int frame = 0; frame < frames; frame++)
                writer.Write(data, frame * Stride, Stride, 1);
            return writer.TearDownDataWorkSpace();
        }

        private static Registration Registration(Section section, WriteMode mode, string xml)
        {
            var document = new XmlDocument();
            XmlNode data = document;
            // Frame registrations may hold several sibling FrameMapping roots, which only a
            // document fragment accepts; the other sections load a whole document and therefore
            // need a single root.
            if (section == Section.Frame)
            {
                data = document.CreateDocumentFragment();
                ((XmlDocumentFragment)data).InnerXml = xml;
            }
            else
            {
                document.LoadXml(xml);
            }
            return new Registration { Section = section, Mode = mode, Type = SectionType.String, CallerID = "DataProcessing.PostProcess", data = data };
        }

        private static string Mapping(string information, string values)
        {
            // The '#' in the information is replaced by the values. For example,
            // Mapping("<X>#</X>", "1,2,3") yields a FrameMapping with id '1' wrapping
            // <X>1,2,3</X>, so every mapping built here starts with id 1.
            return "<FrameMapping xmlns='" + ns_.NamespaceName + "' id='1' orientation='Normal'>" + information.Replace("#", values) + "</FrameMapping>";
        }

        [Fact]
        public void FooterIsReadByTheFirstCommitReadersAndTakesRegistrations()
        {
            string first = Path.Combine(dir_, "first.spe");
            // New-file form: Replace puts one history entry and two mappings, tracking numbers and
            // time stamps, into the footer.
            Write(first, FrameBytes(), Frames, regs =>
            {
                regs.Add(Registration(Section.DataHistory, WriteMode.Replace, "<DataModified xmlns='" + ns_.NamespaceName + "'><BackgroundCorrection reference='a.spe'/></DataModified>"));
                regs.Add(Registration(Section.Frame, WriteMode.Replace,
                    Mapping("<FrameTrackingNumberInformation>#</FrameTrackingNumberInformation>", "1,2,3") +
                    Mapping("<TimeStampInformation event='ExposureStarted' resolution='1000000' absoluteTime='2024-05-06T07:08:09+02:00'>#</TimeStampInformation>", "10,20,30")));
            });

            // The trailer description is found by LFMetaData, the mappings under Calibration.
            var output = new OutputFilePostProcess();
            // The queries below run between ReadInputFileInfo and CloseInputFile, on the first
            // file's footer.
            output.ReadInputFileInfo(first);
            MetaDataTrackingComponents components = output.GetMetaDataTrackingComponents();
            Assert.Equal("ExposureStarted", components.ListOfTimeStamps.Single().Tag);
            Assert.Equal(1000000, components.ListOfTimeStamps[0].Resolution);
            Assert.Equal(origin_, output.AbsoluteTime);
            Assert.True(components.FrameTracking.Enabled);
            Assert.Equal(2, output.Calibration.Elements(ns_ + "FrameMapping").Count());
            output.CloseInputFile();
            // The first file's footer XML is taken before its reader is closed and becomes the
            // input of the second write.
            var firstReader = new SpeReader(first);
            XmlDocument input = firstReader.SpeDocument.GetXmlDocument();
            firstReader.Close();

            // Post-process form: Update replaces the time stamp mapping in place and keeps the
            // other; Replace gives the caller's history its new content; the host's edit is kept.
            string second = Path.Combine(dir_, "second.spe");
            Write(second, FrameBytes(), Frames, regs =>
            {
                regs.Add(Registration(Section.DataHistory, WriteMode.Replace, "<DataModified xmlns='" + ns_.NamespaceName + "'><FlatfieldCorrection reference='b.spe'/></DataModified>"));
                regs.Add(Registration(Section.Frame, WriteMode.Update,
                    Mapping("<TimeStampInformation event='ExposureStarted' resolution='1000000' absoluteTime='2024-05-06T07:08:09+02:00'>#</TimeStampInformation>", "40,50,60")));
            }, (sender, e) => e.Document.DocumentElement.SetAttribute("edited", "yes"), input);

            var secondReader = new SpeReader(second);
            XElement root = XDocument.Parse(secondReader.SpeDocument.GetXmlDocument().OuterXml).Root;
            secondReader.Close();
            // The attribute is set only by the edit handler, so finding it shows the handler ran
            // on the written document.
            Assert.Equal("yes", (string)root.Attribute("edited"));
            XElement history = root.Element(ns_ + "DataHistories").Elements(ns_ + "DataHistory").Single();
            // The history's single entry holds FlatfieldCorrection, so the first file's
            // BackgroundCorrection entry was replaced rather than appended to.
            Assert.Equal("FlatfieldCorrection", history.Elements().Single().Elements().Single().Name.LocalName);
            // Mappings are keyed by their child's local name, each value being "id:text", which
            // the two asserts compare.
            var mappings = root.Element(ns_ + "Calibrations").Elements(ns_ + "FrameMapping")
                .ToDictionary(m => m.Elements().Single().Name.LocalName, m => (string)m.Attribute("id") + ":" + m.Value);
            Assert.Equal("1:1,2,3", mappings["FrameTrackingNumberInformation"]);
            // The time-stamp mapping was registered with id 1 but comes back as id 2 with the new
            // values, while the tracking mapping keeps id 1 and its old values.
            Assert.Equal("2:40,50,60", mappings["TimeStampInformation"]);
        }

        [Fact]
        public void MissingOrForeignFileOrNoFramesGiveTheErrorsCallersCheck()
        {
            string missing = Path.Combine(dir_, "missing.spe");
            string foreign = Path.Combine(dir_, "foreign.spe");
            // A file of repeated 'x' characters exists but has no frame file layout.
            File.WriteAllText(foreign, new string('x', 5000));

            Assert.Equal(DataFileInfoError.FileNotFound, DataFileInfo.TryCreate(missing, out DataFileInfo info));
            // Besides returning InvalidFile, TryGet leaves info null, as the next assert checks.
            Assert.Equal(DataFileInfoError.InvalidFile, DataFileInfo.TryGet(foreign, out info));
            Assert.Null(info);
            Assert.Throws<FileNotFoundException>(() => new FileInfo(missing));
            Assert.Throws<InvalidDataException>(() => new FileInfo(foreign));
            // The constructor accepts the foreign path; it is asking for a work item reference
            // that throws.
            Assert.Throws<ArgumentException>(() => new DataWorkerReferenceFile(foreign).GetDataWorkItemReference(1));

            // With no frame written the writer reports 0 and the caller deletes the file.
            Assert.Equal(0, Write(Path.Combine(dir_, "empty.spe"), FrameBytes(), 0, null));
        }
    }
}
