/*
 * Checks the post-processes that reshape stored frame files. Each test writes an input file with
 * FrameFileMaker, or acquires one through a LiveRouteHost, and configures one post-process. It
 * runs that process to the end with RunToEnd and compares the output pixels, regions, history
 * element and footer data with values worked out here. Several tests also run TryIt on one frame
 * and expect it to equal the matching frame of the full run. CrossSection builds and sets up a
 * cross-section or data-extraction process from a 3-D box, and Mapping reads the frame mapping
 * back from an output footer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using Xunit;
using static TorleTo.DataProcessing.Tests.FrameFileMaker;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// Post-processing of stored frame files, part 2 (reshaping): cross section, data extraction,
    /// software binning, orientation, frame combination, formula and the registry.
    /// </summary>
    public class PostProcessTests2 : IDisposable
    {
        /// <summary>
        /// Makes the input files for the test; xUnit creates a new class instance per test and
        /// calls Dispose afterwards, so these files last for one test only.
        /// </summary>
        private readonly FrameFileMaker files_ = new FrameFileMaker();

        public void Dispose()
        {
            files_.Dispose();
        }

        /// <summary>
        /// Box bounds are inclusive, as the tests rely on: x 2..5 covers four columns and z 1..2
        /// two frames. selectedRoi picks the input region the box applies to.
        /// </summary>
        private static CrossSectionPostProcess CrossSection(string name, CrossSectionDirection axes, CrossSectionMethod method,
            int xmin, int xmax, int ymin, int ymax, long zmin, long zmax, RegionOfInterest region, int selectedRoi = 0)
        {
            var crossSection = new CrossSectionPostProcess(name)
            {
                AreaOfInterestBox = new LongBox3D { xmin = xmin, xmax = xmax, ymin = ymin, ymax = ymax, zmin = zmin, zmax = zmax },
                OperationAxes = axes,
                FrameCombination = method,
                SelectedRoi = selectedRoi,
                OutputRegion = new RegionOfInterestCollection(new[] { region }),
            };
            // Setup runs here, so callers can read ResultantRegions before any run, as P5 does.
            crossSection.Setup();
            return crossSection;
        }

        [Fact]
        public void P5_CrossSectionSumsTheRowsOfTheAreaOverTheFrameRange()
        {
            // Frame f, pixel p holds 100 f + p on the full sensor, 8 pixels per row, as the row
            // sums below use.
            string input = files_.Make("in.spe", FullSensor, 4, (f, p) => 100 * f + p);
            var crossSection = CrossSection("CrossSection", CrossSectionDirection.Vertical, CrossSectionMethod.Sum, 2, 5, 1, 3, 1, 2, FullSensor[0]);
            // The four selected columns collapse into one bin, leaving a 1 x 3 result at x 2, y 1.
            var expected = new RegionOfInterest(2, 4, 4, 1, 3, 1);
            Assert.Equal(expected, crossSection.ResultantRegions.Single());

            double[][] frames = files_.RunToEnd(crossSection, input, out RegionOfInterest[] regions, out XElement history);

            // Frames 1 and 2; each row y of x 2..5 sums to 4 * (100f + 8y) + 14.
            Assert.Equal(2, frames.Length);
            // Row y is the sum over x = 2..5 of 100 f + 8 y + x, which is 4 (100 f + 8 y) + 14;
            // frame 1, row 1 gives 446.
            for (int f = 1; f <= 2; f++)
                Assert.Equal(new[] { 1, 2, 3 }.Select(y => 4.0 * (100 * f + 8 * y) + 14), frames[f - 1]);
            Assert.Equal(expected, regions.Single());
            Assert.Equal("CrossSection", history.Name.LocalName);
            Assert.Equal("Vertical", (string)history.Attribute("type"));
            Assert.Equal("Sum", (string)history.Attribute("method"));
            XElement selection = history.Element(history.Name.Namespace + "DataSelection");
            // frameStart and frameEnd count from 1, so frames 1..2 are recorded as 2 and 3.
            Assert.Equal("2", (string)selection.Attribute("frameStart"));
            Assert.Equal("3", (string)selection.Attribute("frameEnd"));
        }

        [Fact]
        public void P5_FrameCrossSectionMapsTheFramesAndDataExtractionCutsTheMapping()
        {
            // Each of 5 frames collapses to the sum of its pixels; the frame-tracking numbers of
            // the input's trailers become the output's frame mapping, one value per column.
            string input = files_.Make("in.spe", FullSensor, 5, (f, p) => 100 * f + p, tracking: true);
            // The box covers the whole 8x6 sensor and frames 0..4.
            var frameSection = CrossSection("CrossSection", CrossSectionDirection.Frame, CrossSectionMethod.Sum, 0, 7, 0, 5, 0, 4, FullSensor[0]);
            double[][] sections = files_.RunToEnd(frameSection, input, out RegionOfInterest[] sectionRegions, out XElement history);

            // The 48 pixels of 100 f + p sum to 4800 f + (0 + ... + 47) = 4800 f + 1128.
            Assert.Equal(Enumerable.Range(0, 5).Select(f => 4800.0 * f + 1128), sections.Single());
            Assert.Equal("1,2,3,4,5", Mapping(frameSection.OutputFileToWrite));

            // Extraction crops columns 1..3 and cuts the mapping to them.
            var extract = CrossSection(PostProcessBase.DataExtract, CrossSectionDirection.Filter, CrossSectionMethod.Sum, 1, 3, 0, 0, 0, 0, sectionRegions.Single());
            double[][] extracted = files_.RunToEnd(extract, frameSection.OutputFileToWrite, out RegionOfInterest[] regions, out history);

            // Columns 1..3 of the section row, with mapping 2,3,4 naming the frames they came
            // from.
            Assert.Equal(sections[0].Skip(1).Take(3), extracted.Single());
            Assert.Equal("2,3,4", Mapping(extract.OutputFileToWrite));
            Assert.Equal(PostProcessBase.DataExtract, history.Name.LocalName);
            Assert.Null(history.Attribute("type"));
        }

        [Fact]
        public void P5_FrameCrossSectionMapsGateAndModulationValuesAndThenRunsOnAFileWithoutThem()
        {
            using (var host = LiveRouteHost.Create())
            {
                // The live route writes 3 frames whose trailers hold gate delay, gate width and
                // modulation phase, 8 bytes each, in that order.
                host.Track(new MetaDataTrackingComponents(new List<TimeStamp>(), new FrameTracking(false, 64),
                    new List<TrackingComponent> { new TrackingComponent("Delay", 64, true, -24, "Double"), new TrackingComponent("Width", 64, true, -16, "Double") },
                    new List<TrackingComponent> { new TrackingComponent("Phase", 64, true, -8, "Double") }, LiveRouteHost.FrameBytes + 24));
                string input = host.SaveResultTo("gated.spe");
                // Frame i stores 10 + i, 20 + i and 30 + i as three 8-byte doubles, so frames 0..2
                // map to 10,11,12 for delay, and so on.
                host.Acquire(LiveRouteHost.Frames(3), trailer: i => new[] { 10.0 + i, 20.0 + i, 30.0 + i }.SelectMany(BitConverter.GetBytes).ToArray());
                // The whole of region 0 (8x2) over frames 0..2.
                var frameSection = CrossSection("CrossSection", CrossSectionDirection.Frame, CrossSectionMethod.Sum, 0, 7, 0, 1, 0, 2, LiveRouteHost.Regions[0]);
                files_.RunToEnd(frameSection, input, out _, out _);

                // Collects every TrackingInformation element by its component attribute.
                var mapped = Footer(frameSection.OutputFileToWrite).Descendants().Where(e => e.Name.LocalName.EndsWith("TrackingInformation"))
                    .ToDictionary(e => (string)e.Attribute("component"), e => e.Value);
                Assert.Equal(new[] { "10,11,12", "20,21,22", "30,31,32" }, new[] { mapped["Delay"], mapped["Width"], mapped["Phase"] });

                // The same post-process then reads a file without a trailer.
                string plain = files_.Make("plain.spe", new[] { LiveRouteHost.Regions[0] }, 3, (f, p) => p);
                // Frame 0 of the plain file sums 0 + ... + 15 = 120, and the output has a single
                // row.
                Assert.Equal(120.0, files_.RunToEnd(frameSection, plain, out _, out _).Single()[0]);
                // With no trailers in the input, the new footer carries no tracking entries from
                // the earlier run.
                Assert.DoesNotContain(Footer(frameSection.OutputFileToWrite).Descendants(), e => e.Name.LocalName.EndsWith("TrackingInformation"));
            }
        }

        [Fact]
        public void P5_APreviewOfTheSecondRegionIsTheMatchingFrameOfTheRun()
        {
            // Rows 1..2 of region 1 (4x3, pixels 16..27), with the frame-tracking trailer.
            string input = files_.Make("in.spe", TwoRegions, 3, (f, p) => 100 * f + p, tracking: true);
            // selectedRoi 1 with x 0..3, y 1..2 and frames 0..2 takes rows 1 and 2 of region 1,
            // pixels 20..27.
            var extract = CrossSection(PostProcessBase.DataExtract, CrossSectionDirection.Filter, CrossSectionMethod.Sum, 0, 3, 1, 2, 0, 2, TwoRegions[1], 1);
            extract.InputFileToRead = input;
            // Previews the second frame, which the full run should reproduce as frames[1].
            extract.TryFrame = 1;

            double[] tried = Pixels(extract.TryIt());
            double[][] frames = files_.RunToEnd(extract, input, out RegionOfInterest[] regions, out XElement history);

            // Frame 1 holds 100 + p for p from 20 to 27.
            Assert.Equal(Enumerable.Range(20, 8).Select(p => 100.0 + p), frames[1]);
            Assert.Equal(frames[1], tried);
        }

        [Fact]
        public void P6_SoftwareBinningSumsBlocksIntoTheBinnedLayout()
        {
            string input = files_.Make("in.spe", FullSensor, 2, (f, p) => 10 * f + p);
            // Bins of 2 columns by 3 rows over the whole sensor.
            var binned = new RegionOfInterest(0, Width, 2, 0, Height, 3);
            var binning = new SoftwareBinningPostProcess();
            binning.InputFileToRead = input;
            binning.Regions = new RegionOfInterestCollection(new[] { binned });

            double[][] frames = files_.RunToEnd(binning, input, out RegionOfInterest[] regions, out XElement history);

            // 4x2 blocks of 2x3 pixels: block (bx,by) sums x 2bx..2bx+1, y 3by..3by+2.
            for (int f = 0; f < 2; f++)
            {
                // Block b sits at bx = b % 4, by = b / 4, and i picks column i % 2 and row i / 2
                // within it. Frame 0 block 0 sums pixels 0, 1, 8, 9, 16 and 17, which is 51.
                var expected = Enumerable.Range(0, 8).Select(b => Enumerable.Range(0, 6)
                    .Sum(i => 10.0 * f + (3 * (b / 4) + i / 2) * Width + 2 * (b % 4) + i % 2));
                Assert.Equal(expected, frames[f]);
            }
            Assert.Equal(binned, regions.Single());
            Assert.Equal("SoftwareBinning", history.Name.LocalName);
            Assert.Equal("XYBinningValues", (string)history.Attribute("format"));
            // The history records the x and y bin sizes.
            Assert.Equal("2,3", history.Value);
        }

        [Fact]
        public void P7_OrientationTurnsThePixelsAndTheRegionsAQuarterClockwise()
        {
            // RotatedClockwise alone turns a quarter clockwise (the flips would come before it).
            string input = files_.Make("in.spe", TwoRegions, 1, (f, p) => p);
            var orientation = new OrientationPostProcess { Orientation = PostProcessOrientation.RotatedClockwise };
            orientation.InputFileToRead = input;

            double[][] frames = files_.RunToEnd(orientation, input, out RegionOfInterest[] regions, out XElement history);

            // On the turned 6x8 sensor, pixel (x, y) of a turned region w wide comes from pixel
            // (y, w - 1 - x) of the input region.
            Assert.Equal(new[] { new RegionOfInterest(4, 2, 1, 0, 8, 1), new RegionOfInterest(0, 3, 1, 1, 4, 1) }, regions);
            // Output region 0 is 2 wide and 8 high, so output p sits at (p % 2, p / 2) and reads
            // input (p / 2, 1 - p % 2) of the 8-wide region: p 0 reads 8 and p 1 reads 0.
            var region0 = Enumerable.Range(0, 16).Select(p => (double)(p / 2 + 8 * (1 - p % 2)));
            // Region 1 turns from 4x3 to 3x4: output p reads input (p / 3, 2 - p % 3), offset by
            // its first pixel, 16.
            var region1 = Enumerable.Range(0, 12).Select(p => (double)(16 + p / 3 + 4 * (2 - p % 3)));
            Assert.Equal(region0.Concat(region1), frames.Single());
            var info = new FileInfo(orientation.OutputFileToWrite);
            // The output file's orientation flag is Rotate.
            Assert.Equal(ImageOrientation.Rotate, info.Orientation);
            info.Close();
            Assert.Equal("OrientationCorrection", history.Name.LocalName);
            Assert.Equal("RotatedClockwise", (string)history.Attribute("method"));
        }

        [Fact]
        public void P8_FrameCombinationSumsEveryThreeFrames()
        {
            string input = files_.Make("in.spe", TwoRegions, 7, (f, p) => 1000 * f + p);
            // Groups of three over all seven frames.
            var accumulation = new AccumulationPostProcess { FrameCount = 7, Accumulations = 3, FrameCombination = FrameCombinationMethod.Sum };
            accumulation.InputFileToRead = input;
            // Frame 4 falls in the second group (frames 3..5), so the preview should equal
            // frames[1].
            accumulation.TryFrame = 4;

            double[] tried = Pixels(accumulation.TryIt());
            double[][] frames = files_.RunToEnd(accumulation, input, out RegionOfInterest[] regions, out XElement history);

            // Frames 0-2 and 3-5; the seventh makes no full group.
            Assert.Equal(2, frames.Length);
            for (int n = 0; n < 2; n++)
                Assert.Equal(Enumerable.Range(0, 28).Select(p => 3000.0 * (3 * n + 1) + 3 * p), frames[n]);
            Assert.Equal(frames[1], tried);
            Assert.Equal(TwoRegions, regions);
            Assert.Equal("FrameCombination", history.Name.LocalName);
            Assert.Equal("Sum", (string)history.Attribute("method"));
            Assert.Equal("3", (string)history.Attribute("framesCombined"));
        }

        [Fact]
        public void P9_FormulaRunsOverTheFrameRange()
        {
            string input = files_.Make("in.spe", TwoRegions, 4, (f, p) => 10 * f + p);
            var formula = new FormulaPostProcess();
            formula.InputFileToRead = input;
            // The input frame and sensor formats are set before the formula is validated or run.
            var frameFormat = new FrameDataFormat(PixelDataFormat.UInt16, new RegionOfInterestCollection(TwoRegions));
            formula.SetInputFormat(frameFormat, new SensorDataFormat(Width, Height, ImageOrientation.Normal, new RegionOfInterestCollection(TwoRegions)));
            formula.Variables.FormulaString = "output = input * 2 + 1";
            // Frames 1..2 are processed; PreviewFrame 2 is the second of them, so the preview
            // should equal frames[1].
            formula.Variables.StartingFrame = 1;
            formula.Variables.EndingFrame = 2;
            formula.Variables.PreviewFrame = 2;

            // An unknown name gives a SyntaxFailure, while a valid formula validates to null.
            Assert.NotNull(formula.Validate("output = inpt * 2").SyntaxFailure);
            Assert.Null(formula.Validate(formula.Variables.FormulaString));
            double[] tried = Pixels(formula.TryIt());
            double[][] frames = files_.RunToEnd(formula, input, out RegionOfInterest[] regions, out XElement history);

            Assert.Equal(2, frames.Length);
            // Frame f, pixel p gives 2 (10 f + p) + 1.
            for (int f = 1; f <= 2; f++)
                Assert.Equal(Enumerable.Range(0, 28).Select(p => 2.0 * (10 * f + p) + 1), frames[f - 1]);
            Assert.Equal(frames[1], tried);
            Assert.Equal(TwoRegions, regions);
            Assert.Equal("FormulaCalculation", history.Name.LocalName);
            Assert.Equal("output = input * 2 + 1", history.Descendants().Single(e => e.Name.LocalName == "FormulaLine").Value);
            XElement selection = history.Element(history.Name.Namespace + "DataSelection");
            Assert.Equal("2", (string)selection.Attribute("frameStart"));
            Assert.Equal("3", (string)selection.Attribute("frameEnd"));

            // A minus after * negates only the next factor: 2 * -3 + 10 is 4.
            formula.Variables.FormulaString = "output = input + 2 * -3 + 10";
            // Preview frame 2 holds 20 + p, so the result is 20 + p - 6 + 10 = 24 + p.
            Assert.Equal(Enumerable.Range(0, 28).Select(p => 10.0 * 2 + p + 4), Pixels(formula.TryIt()));
        }

        [Fact]
        public void P10_RegistryHoldsOneReadyInstanceOfEachPostProcessByName()
        {
            var registry = new AtariPostProcessor();

            var expected = new[]
            {
                typeof(AccumulationPostProcess), typeof(BackGroundPostProcess), typeof(BlemishPostProcess), typeof(CrossSectionPostProcess),
                typeof(FlatFieldPostProcess), typeof(OrientationPostProcess), typeof(SoftwareBinningPostProcess),
            };
            // The sequence is checked in order: seven processes, with no formula process among
            // them.
            Assert.Equal(expected, registry.PostProcessList.Select(p => p.GetType()));
            Assert.Equal(new[] { "FrameCombination", "BackgroundCorrection", "BlemishCorrection", "CrossSection", "FlatfieldCorrection", "OrientationCorrection", "SoftwareBinning" },
                registry.PostProcessMap.Keys);
            // The map holds the same instances as the list, each keyed by its Name.
            Assert.All(registry.PostProcessList, p => Assert.Same(p, registry.PostProcessMap[p.Name]));
            // Every registered process starts in the Ready state.
            Assert.All(registry.PostProcessList, p => Assert.Equal(PostProcessingState.Ready, p.PostProcessState));
        }

        private static string Mapping(string path)
        {
            // Single throws unless the footer holds exactly one FrameTrackingNumberInformation
            // element.
            return Footer(path).Descendants().Single(e => e.Name.LocalName == "FrameTrackingNumberInformation").Value;
        }
    }
}
