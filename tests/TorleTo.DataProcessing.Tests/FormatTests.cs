using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// Rules the jobs rest on: frame flows on a route, a defect region on a turned sensor and the
    /// formula's file-path checks.
    /// </summary>
    public class FormatTests
    {
        /// <summary>Region 0: 8x2 at (0,0); region 1: 4x3 at (2,3), binned 2 along x.</summary>
        static readonly RegionOfInterestCollection regions_ = new RegionOfInterestCollection(new[]
        {
            new RegionOfInterest(0, 8, 1, 0, 2, 1),
            new RegionOfInterest(2, 4, 2, 3, 3, 1),
        });

        static readonly SensorDataFormat sensor_ = new SensorDataFormat(8, 6, ImageOrientation.Normal, regions_);

        [Fact]
        public void FrameFlowsMultiplyOnARouteTakeTheInitialDiscardAndJoinOnlyWhenOneIsNormal()
        {
            using var router = new DataRouter();
            router.Route.InputFormat = new RouteDataFormat(PixelDataFormat.Unsigned16, sensor_, FrameFlow.Normal);
            router.Route.Add(new FrameCombinationWorker { FramesCombined = 3 });
            router.Route.Add(new FrameCombinationWorker { FramesCombined = 4 });
            Assert.Equal(12, router.Route.OutputFormat.FrameFlow.InputFrames);

            // setting the discard re-derives the output
            router.Route.InitialDiscardFrames = 2;
            Assert.Equal(12, router.Route.OutputFormat.FrameFlow.InputFrames);
            Assert.Equal(2, router.Route.OutputFormat.FrameFlow.InitialSkipFrames);

            var accumulation = new FrameFlow(3, 0, 0);
            Assert.Equal(accumulation, accumulation.TryJoin(FrameFlow.Normal));
            Assert.Equal(accumulation, FrameFlow.Normal.TryJoin(new FrameFlow(3, 0, 0)));
            Assert.Null(accumulation.TryJoin(new FrameFlow(4, 0, 0)));
        }

        [Fact]
        public void ADefectRegionTurnsAQuarterWithTheSensor()
        {
            // on an 8x6 sensor turned clockwise (6 wide, 8 high), pixel (x, y) lands at (5 - y, x)
            var defect = new DefectiveRegion(1, 3, 1, 0, 2, 1, DefectMapType.Pixel, 0, false);
            var turned = RegionOfInterestFactory.Transform(new List<DefectiveRegion> { defect }, ImageOrientation.Rotate90,
                ImageOrientation.Normal, 6, 8).Single();
            Assert.Equal(new RegionOfInterest(4, 2, 1, 1, 3, 1), new RegionOfInterest(turned.X, turned.Width, turned.XBinning, turned.Y, turned.Height, turned.YBinning));
        }

        [Fact]
        public void FormulaFilePathsMustBeWellFormedFilesOfTheirKindInExistingFolders()
        {
            // good paths pass in the live formula test (L15)
            var parser = new FormulaParser();
            string folder = Path.GetTempPath();

            Assert.NotNull(parser.ValidatePath(Path.Combine(folder, "ref|erence.spe"), "correctbackground", 1));
            Assert.NotNull(parser.ValidatePath(Path.Combine(folder, "missing-" + Guid.NewGuid().ToString("N"), "reference.spe"), "correctbackground", 1));
            Assert.NotNull(parser.ValidatePath(Path.Combine(folder, "reference.spe"), "correctblemishes", 1));
        }
    }
}
