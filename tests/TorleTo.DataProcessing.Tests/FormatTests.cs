using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Utilities;
using TorleTo.SupportServices.Validation;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The frame, region and sensor formats, frame flows, orientations and path checks every job
    /// describes its frames with.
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

        static readonly MetadataBlockFormat trailer_ = new MetadataBlockFormat(new[]
        {
            new TimeStampMetadataFormat("ExposureStarted", 1000000, DateTimeOffset.MinValue), MetadataFormat.FrameTrackingNumber,
        });

        [Fact]
        public void RouteFormatOfATwoRegionSensorAddsUpTheRegionsThenTheTrailer()
        {
            var format = new RouteDataFormat(PixelDataFormat.Unsigned32, sensor_, 108, trailer_, FrameFlow.Normal).FrameFormat;

            // 8x2 and (4/2)x3 pixels of 4 bytes, one after another
            Assert.Equal(new[] { 64, 24 }, format.RegionFormats.Select(r => r.Stride));
            Assert.Equal(88, format.Size);
            Assert.Equal(108, format.Stride);
            Assert.Equal(16, format.MetadataFormat.Size);

            // a new pixel format keeps the 20 bytes after the pixels, as ChangePixelFormat asks
            var demoted = format.With(pixelFormat: PixelDataFormat.Unsigned16);
            Assert.Equal(new[] { 44, 64 }, new[] { demoted.Size, demoted.Stride });

            // a file's stride already holds its trailer: naming the trailer keeps the stride
            var fromFile = new RouteDataFormat(new FrameDataFormat(PixelDataFormat.Unsigned32, regions_, 104), FrameFlow.Normal, sensor_);
            Assert.Equal(104, fromFile.With(metadataFormat: trailer_).FrameFormat.Stride);

            // the frame must lay out the sensor's regions
            var otherLayout = new FrameDataFormat(PixelDataFormat.Unsigned32, new RegionOfInterestCollection(regions_.Reverse()));
            Assert.Throws<ArgumentException>(() => new RouteDataFormat(otherLayout, FrameFlow.Normal, sensor_));
        }

        [Fact]
        public void TwoAccumulationsOnARouteMultiply()
        {
            using var router = new DataRouter();
            router.Route.InputFormat = new RouteDataFormat(PixelDataFormat.Unsigned16, sensor_, FrameFlow.Normal);
            router.Route.Add(new FrameCombinationWorker { FramesCombined = 3 });
            router.Route.Add(new FrameCombinationWorker { FramesCombined = 4 });

            Assert.Equal(12, router.Route.OutputFormat.FrameFlow.InputFrames);
        }

        [Fact]
        public void AnInitialDiscardOnARouteReDerivesItsOutput()
        {
            using var router = new DataRouter();
            router.Route.InputFormat = new RouteDataFormat(PixelDataFormat.Unsigned16, sensor_, FrameFlow.Normal);
            router.Route.Add(new FrameCombinationWorker { FramesCombined = 3 });
            var before = router.Route.OutputFormat;

            router.Route.InitialDiscardFrames = 2;

            Assert.NotEqual(before, router.Route.OutputFormat);
            Assert.Equal(3, router.Route.OutputFormat.FrameFlow.InputFrames);
            Assert.Equal(2, router.Route.OutputFormat.FrameFlow.InitialSkipFrames);
        }

        [Fact]
        public void FlowsCombineGroupByGroupAndJoinOnlyWhenOneIsNormal()
        {
            // skipping 1 group of 3 after 2 frames skips 5 frames
            var combined = new FrameFlow(3, 2, 2).Combine(new FrameFlow(4, 1, 0));
            Assert.Equal(12, combined.InputFrames);
            Assert.Equal(5, combined.InitialSkipFrames);

            var accumulation = new FrameFlow(3, 0, 0);
            Assert.Equal(accumulation, accumulation.TryJoin(FrameFlow.Normal));
            Assert.Equal(accumulation, FrameFlow.Normal.TryJoin(new FrameFlow(3, 0, 0)));
            Assert.Null(accumulation.TryJoin(new FrameFlow(4, 0, 0)));
        }

        [Fact]
        public void ARegionGoesThroughAQuarterTurnAndBack()
        {
            // on an 8x6 sensor turned clockwise (6 wide, 8 high), pixel (x, y) lands at (5 - y, x)
            var defect = new DefectiveRegion(1, 3, 1, 0, 2, 1, DefectMapType.Pixel, 0, false);
            var turned = RegionOfInterestFactory.Transform(new List<DefectiveRegion> { defect }, ImageOrientation.Rotate90,
                ImageOrientation.Normal, 6, 8).Single();
            Assert.Equal(new RegionOfInterest(4, 2, 1, 1, 3, 1), new RegionOfInterest(turned.X, turned.Width, turned.XBinning, turned.Y, turned.Height, turned.YBinning));

            var back = new ImageCoordinateConverter(ImageOrientation.Rotate90, 8, 6, ImageOrientation.Normal).ConvertToRegion(turned);
            Assert.Equal(new RegionOfInterest(1, 3, 1, 0, 2, 1), back);

            // a half turn moves the binned region to the opposite corner and keeps its shape
            var halfTurn = new ImageCoordinateConverter(ImageOrientation.Normal, 8, 6, ImageOrientation.Rotate180);
            Assert.Equal(new RegionOfInterest(2, 4, 2, 0, 3, 1), halfTurn.ConvertToRegion(regions_[1]));
        }

        /// <summary>
        /// The vertical flip's switch names the pixel types Byte, UShort and Float: each of the three
        /// types reaches it.
        /// </summary>
        [Theory]
        [InlineData(PixelDataFormat.Unsigned16)]
        [InlineData(PixelDataFormat.Unsigned32)]
        [InlineData(PixelDataFormat.Float32)]
        public void EveryPixelTypeFlipsVertically(PixelDataFormat pixelFormat)
        {
            var rois = new RegionOfInterestCollection(new[] { new RegionOfInterest(0, 1, 1, 0, 2, 1) });
            var input = new RouteDataFormat(pixelFormat, new SensorDataFormat(1, 2, ImageOrientation.Normal, rois), FrameFlow.Normal);
            var worker = new OrientationWorker { InputFormat = input, OrientationApplied = ImageOrientation.FlipV };
            worker.OnPrepareWorkSpace();
            using var item = DataWorkItem.Create(1, input);
            var size = PixelDataFormatInfo.Get(pixelFormat).Size;
            item.Data[0] = 1;
            item.Data[size] = 2;

            worker.Process(item);

            Assert.Equal(new byte[] { 2, 1 }, new[] { item.Data[0], item.Data[size] });
        }

        [Fact]
        public void FormulaFilePathsMustBeWellFormedFilesOfTheirKindInExistingFolders()
        {
            var folder = Path.Combine(Path.GetTempPath(), "FormatTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var reference = Path.Combine(folder, "reference.spe");
                var map = Path.Combine(folder, "map.csv");
                File.WriteAllText(reference, string.Empty);
                File.WriteAllText(map, string.Empty);
                var parser = new FormulaParser();

                Assert.Null(parser.ValidatePath(reference, "correctbackground", 1));
                Assert.Null(parser.ValidatePath(map, "correctblemishes", 1));
                Assert.NotNull(parser.ValidatePath(Path.Combine(folder, "ref|erence.spe"), "correctbackground", 1));
                Assert.NotNull(parser.ValidatePath(Path.Combine(folder, "missing", "reference.spe"), "correctbackground", 1));
                Assert.NotNull(parser.ValidatePath(reference, "correctblemishes", 1));

                // the workers reload a reference only when its path really changes
                Assert.True(PathValidator.PathsMatch(Path.Combine(folder, ".", "reference.spe"), reference));
                Assert.False(PathValidator.PathsMatch(map, reference));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
