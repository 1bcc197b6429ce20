/*
 * Drives three workers directly on hand-built work items, and checks the software binning
 * provider's validation through a live route host. Each worker test builds a route format with
 * Route, sets the worker's input format, fills a DataWorkItem with pixels written by BitConverter,
 * calls Process and reads the result back through the item's new RouteFormat. The orientation and
 * reduction tests call OnPrepareWorkSpace before Process. The promotion test then feeds the
 * promoted item to a second worker so that a round trip can be compared byte for byte.
 */
using System;
using System.Linq;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The halves of the partial classes of the first commit, through the workers that call them.
    /// </summary>
    public class PartialHalvesTests
    {
        [Fact]
        public void PromotingToFloatAndDemotingBackKeepsPixelsAndTrailer()
        {
            // Eight 16-bit pixels per frame (a 3x2 region and a 2x1 region) followed by a 4-byte
            // trailer in each frame's stride.
            var input = Route(PixelDataFormat.Unsigned16, 4, new RegionOfInterest(0, 3, 1, 0, 2, 1), new RegionOfInterest(4, 2, 1, 4, 1, 1));
            var promote = new PromoteWorker { PixelFormat = PixelDataFormat.Float32, InputFormat = input };
            // The demoting worker takes the promoter's output format, so the two chain on the same
            // item.
            var demote = new PromoteWorker { PixelFormat = PixelDataFormat.Unsigned16, InputFormat = promote.OutputFormat };
            ushort[] pixels = { 0, 1, 2, 65535, 40000, 7, 300, 12345 };
            var frame = input.FrameFormat;

            // allocated for float frames, so that the promotion runs in place
            using var item = DataWorkItem.Create(1, input, 2, false, promote.OutputFormat.FrameFormat);
            for (int f = 0; f < 2; f++)
            {
                // The second frame holds the pixels reversed, so a frame copied over the other
                // would be caught.
                var values = f == 0 ? pixels : pixels.Reverse().ToArray();
                for (int p = 0; p < values.Length; p++)
                {
                    // Pixel p of frame f starts at f times the input stride plus 2 p bytes.
                    BitConverter.TryWriteBytes(item.Data.AsSpan(f * frame.Stride + 2 * p), values[p]);
                }
                // Four trailer bytes right after the pixel data, the last one the frame index, so
                // a trailer left behind or swapped between frames shows up.
                new byte[] { 0xDE, 0xAD, 0xBE, (byte)f }.CopyTo(item.Data, f * frame.Stride + frame.Size);
            }
            // The exact input bytes, kept for the comparison after the demotion.
            var original = item.Data.Take(item.Size).ToArray();

            promote.Process(item);

            var promoted = item.RouteFormat.FrameFormat;
            Assert.Equal(PixelDataFormat.Float32, promoted.PixelFormat);
            for (int f = 0; f < 2; f++)
            {
                var values = f == 0 ? pixels : pixels.Reverse().ToArray();
                // After promotion the stride is the float frame's and pixel p sits at 4 p; every
                // value, 65535 included, must come out as the same whole number.
                Assert.Equal(values.Select(v => (float)v), Enumerable.Range(0, values.Length).Select(p => BitConverter.ToSingle(item.Data, f * promoted.Stride + 4 * p)));
                Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, (byte)f }, item.Data.Skip(f * promoted.Stride + promoted.Size).Take(4));
            }

            demote.Process(item);

            Assert.Equal(PixelDataFormat.Unsigned16, item.RouteFormat.FrameFormat.PixelFormat);
            // Demoting back must restore every byte, pixels and trailers alike.
            Assert.Equal(original, item.Data.Take(item.Size));
        }

        /// <summary>
        /// The region holds 1 2 3 / 4 5 6; the expected pixels are those of the result, row by row
        /// (FlipV and Rotate are checked through the live route, L9).
        /// </summary>
        [Theory]
        [InlineData(ImageOrientation.FlipH, 3, new ushort[] { 3, 2, 1, 6, 5, 4 })]
        [InlineData(ImageOrientation.FlipHV, 3, new ushort[] { 6, 5, 4, 3, 2, 1 })]
        [InlineData(ImageOrientation.RotateFlipH, 2, new ushort[] { 6, 3, 5, 2, 4, 1 })]
        [InlineData(ImageOrientation.RotateFlipV, 2, new ushort[] { 1, 4, 2, 5, 3, 6 })]
        [InlineData(ImageOrientation.RotateFlipHV, 2, new ushort[] { 3, 6, 2, 5, 1, 4 })]
        public void EachOrientationMovesThePixelsOfARegionWhereItSays(ImageOrientation orientation, int width, ushort[] expected)
        {
            // One 3x2 region with no trailer, holding 1 2 3 / 4 5 6.
            var input = Route(PixelDataFormat.Unsigned16, 0, new RegionOfInterest(0, 3, 1, 0, 2, 1));
            var worker = new OrientationWorker { InputFormat = input, OrientationApplied = orientation };
            worker.OnPrepareWorkSpace();
            using var item = DataWorkItem.Create(1, input);
            for (int p = 0; p < 6; p++)
            {
                BitConverter.TryWriteBytes(item.Data.AsSpan(2 * p), (ushort)(p + 1));
            }

            worker.Process(item);

            // Rotations swap width and height: for RotateFlipH the 3x2 region becomes 2 wide, with
            // rows 6 3 / 5 2 / 4 1.
            Assert.Equal(width, item.RouteFormat.FrameFormat.RegionFormats[0].Width);
            Assert.Equal(expected, Enumerable.Range(0, 6).Select(p => BitConverter.ToUInt16(item.Data, 2 * p)));
        }

        /// <summary>
        /// The vertical flip's switch names the pixel types Byte, UShort and Float: the 32-bit types
        /// reach it too (16-bit is flipped in the live route's test).
        /// </summary>
        [Theory]
        [InlineData(PixelDataFormat.Unsigned32)]
        [InlineData(PixelDataFormat.Float32)]
        public void The32BitPixelTypesFlipVertically(PixelDataFormat pixelFormat)
        {
            // A region one pixel wide and two rows high, so a vertical flip just swaps the two
            // pixels.
            var input = Route(pixelFormat, 0, new RegionOfInterest(0, 1, 1, 0, 2, 1));
            var worker = new OrientationWorker { InputFormat = input, OrientationApplied = ImageOrientation.FlipV };
            worker.OnPrepareWorkSpace();
            using var item = DataWorkItem.Create(1, input);
            // Only the first byte of each 4-byte pixel is set; the flip moves whole pixels, so
            // comparing those bytes works for both the integer and the float type.
            Array.Clear(item.Data);
            item.Data[0] = 1;
            item.Data[4] = 2;

            worker.Process(item);

            Assert.Equal(new byte[] { 2, 1 }, new[] { item.Data[0], item.Data[4] });
        }

        /// <summary>
        /// Two regions, 2 4 4 4 5 5 7 9 and 10 30, each reduced to one value.
        /// </summary>
        [Theory]
        [InlineData(ReductionOperation.Maximum, 9, 30)]
        [InlineData(ReductionOperation.Minimum, 2, 10)]
        [InlineData(ReductionOperation.Sum, 40, 40)]
        [InlineData(ReductionOperation.StandardDeviation, 2, 10)]
        public void EachReductionOfAKnownRunGivesItsValue(ReductionOperation operation, double first, double second)
        {
            // Region 0 is 4x2 (eight pixels), region 1 is 2x1 at row 4 (two pixels).
            var input = Route(PixelDataFormat.Unsigned16, 0, new RegionOfInterest(0, 4, 1, 0, 2, 1), new RegionOfInterest(0, 2, 1, 4, 1, 1));
            var worker = new ReductionProcess { InputFormat = input, Operation = operation };
            worker.OnPrepareWorkSpace();
            using var item = DataWorkItem.Create(1, input);
            // Standard deviations are population ones: region 0 has mean 5 and squared deviations
            // summing to 32, so sqrt(32 / 8) = 2; region 1 has mean 20 and deviations of 10, so
            // 10.
            ushort[] pixels = { 2, 4, 4, 4, 5, 5, 7, 9, 10, 30 };
            for (int p = 0; p < pixels.Length; p++)
            {
                BitConverter.TryWriteBytes(item.Data.AsSpan(2 * p), pixels[p]);
            }

            worker.Process(item);

            var output = item.RouteFormat.FrameFormat;
            // Read in the output's pixel format, which the reduction may have changed, and
            // compared to three decimals.
            Assert.Equal(first, DataWorkItem.ReadPixel(item.Data, 0, output.PixelFormat), 3);
            // Each output region holds one value, so region 1 starts at region 0's output stride.
            Assert.Equal(second, DataWorkItem.ReadPixel(item.Data, output.RegionFormats[0].Stride, output.PixelFormat), 3);
        }

        [Fact]
        public void BinningProviderReportsAnErrorForRegionsThatCannotBeBinned()
        {
            const string binningProvider = "Camera.ReadoutControl.RegionsOfInterest.BinningProvider";
            const string experimentRegions = "Camera.Acquisition.ResultantRegionsOfInterestFromExperiment";
            using (var host = LiveRouteHost.Create())
            {
                // Software binning makes the provider check the experiment regions against the
                // readout regions.
                host.Set(binningProvider, FeatureProvider.Software);

                // two regions read out cannot be binned into one
                host.Set(experimentRegions, new RegionOfInterestCollection(new[] { new RegionOfInterest(0, 8, 2, 0, 2, 1) }));
                // Single also requires exactly one failure on the provider setting.
                var failure = host.Manager.Validate().Single(r => r.FailedSetting.Name == binningProvider);
                Assert.False(failure.IsValid);
                Assert.Contains(failure.ConstraintErrors, s => s.Name == "Camera.ReadoutControl.RegionsOfInterest.Result");

                // With the host's own regions the provider setting passes.
                host.Set(experimentRegions, new RegionOfInterestCollection(LiveRouteHost.Regions));
                Assert.DoesNotContain(host.Manager.Validate(), r => r.FailedSetting.Name == binningProvider);

                // The readout changes to one region after the build, and the same experiment region fits it.
                var one = new RegionOfInterestCollection(new[] { new RegionOfInterest(0, 8, 1, 0, 2, 1) });
                // The readout is changed to one 8x2 region, and the experiment is set to that same
                // region.
                host.Set("Camera.ReadoutControl.RegionsOfInterest.Result", one);
                host.Set(experimentRegions, one);
                Assert.DoesNotContain(host.Manager.Validate(), r => r.FailedSetting.Name == binningProvider);
            }
        }

        /// <summary>
        /// Builds the frame format twice: first to get the pixel data's size, then with that size
        /// plus the trailer as the stride, on an 8x8 sensor with normal orientation.
        /// </summary>
        private static RouteDataFormat Route(PixelDataFormat pixelFormat, int trailer, params RegionOfInterest[] regions)
        {
            var rois = new RegionOfInterestCollection(regions);
            var frame = new FrameDataFormat(pixelFormat, rois);
            return new RouteDataFormat(new FrameDataFormat(pixelFormat, rois, frame.Size + trailer), FrameFlow.Normal, new SensorDataFormat(8, 8, ImageOrientation.Normal, rois));
        }
    }
}
