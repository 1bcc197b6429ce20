using System;
using System.Linq;
using System.Xml.Linq;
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
        private readonly FrameFileMaker files_ = new FrameFileMaker();

        public void Dispose()
        {
            files_.Dispose();
        }

        private static CrossSectionPostProcess CrossSection(string name, CrossSectionDirection axes, CrossSectionMethod method,
            int xmin, int xmax, int ymin, int ymax, long zmin, long zmax, RegionOfInterest region)
        {
            var crossSection = new CrossSectionPostProcess(name)
            {
                AreaOfInterestBox = new LongBox3D { xmin = xmin, xmax = xmax, ymin = ymin, ymax = ymax, zmin = zmin, zmax = zmax },
                OperationAxes = axes,
                FrameCombination = method,
                SelectedRoi = 0,
                OutputRegion = new RegionOfInterestCollection(new[] { region }),
            };
            crossSection.Setup();
            return crossSection;
        }

        [Fact]
        public void CrossSectionSumsTheRowsOfTheAreaOverTheFrameRange()
        {
            string input = files_.Make("in.spe", FullSensor, 4, (f, p) => 100 * f + p);
            var crossSection = CrossSection("CrossSection", CrossSectionDirection.Vertical, CrossSectionMethod.Sum, 2, 5, 1, 3, 1, 2, FullSensor[0]);
            var expected = new RegionOfInterest(2, 4, 4, 1, 3, 1);
            Assert.Equal(expected, crossSection.ResultantRegions.Single());

            double[][] frames = files_.RunToEnd(crossSection, input, out RegionOfInterest[] regions, out XElement history);

            // Frames 1 and 2; each row y of x 2..5 sums to 4 * (100f + 8y) + 14.
            Assert.Equal(2, frames.Length);
            for (int f = 1; f <= 2; f++)
                Assert.Equal(new[] { 1, 2, 3 }.Select(y => 4.0 * (100 * f + 8 * y) + 14), frames[f - 1]);
            Assert.Equal(expected, regions.Single());
            Assert.Equal("CrossSection", history.Name.LocalName);
            Assert.Equal("Vertical", (string)history.Attribute("type"));
            Assert.Equal("Sum", (string)history.Attribute("method"));
            XElement selection = history.Elements().Single();
            Assert.Equal("2", (string)selection.Attribute("frameStart"));
            Assert.Equal("3", (string)selection.Attribute("frameEnd"));
        }

        [Fact]
        public void FrameCrossSectionMapsTheFramesAndDataExtractionCutsTheMapping()
        {
            // Each of 5 frames collapses to the sum of its pixels; the frame-tracking numbers of
            // the input's trailers become the output's frame mapping, one value per column.
            string input = files_.Make("in.spe", FullSensor, 5, (f, p) => 100 * f + p, tracking: true);
            var frameSection = CrossSection("CrossSection", CrossSectionDirection.Frame, CrossSectionMethod.Sum, 0, 7, 0, 5, 0, 4, FullSensor[0]);
            double[][] sections = files_.RunToEnd(frameSection, input, out RegionOfInterest[] sectionRegions, out XElement history);

            Assert.Equal(Enumerable.Range(0, 5).Select(f => 4800.0 * f + 1128), sections.Single());
            Assert.Equal("1,2,3,4,5", Mapping(frameSection.OutputFileToWrite));

            // Extraction crops columns 1..3 and cuts the mapping to them.
            var extract = CrossSection(PostProcessBase.DataExtract, CrossSectionDirection.Filter, CrossSectionMethod.Sum, 1, 3, 0, 0, 0, 0, sectionRegions.Single());
            double[][] extracted = files_.RunToEnd(extract, frameSection.OutputFileToWrite, out RegionOfInterest[] regions, out history);

            Assert.Equal(sections[0].Skip(1).Take(3), extracted.Single());
            Assert.Equal("2,3,4", Mapping(extract.OutputFileToWrite));
            Assert.Equal(PostProcessBase.DataExtract, history.Name.LocalName);
            Assert.Null(history.Attribute("type"));
        }

        private static string Mapping(string path)
        {
            return Footer(path).Descendants().Single(e => e.Name.LocalName == "FrameTrackingNumberInformation").Value;
        }
    }
}
