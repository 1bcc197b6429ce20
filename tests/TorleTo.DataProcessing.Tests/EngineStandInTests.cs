using System;
using System.Linq;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The image engine's operations as the workers use them: each test runs a worker step on a
    /// work item made through the library and checks its pixels.
    /// </summary>
    public class EngineStandInTests : IDisposable
    {
        const int Width = FrameFileMaker.Width, Height = FrameFileMaker.Height;

        readonly McEngineClass engine_ = new McEngineClass();
        readonly FrameFileMaker files_ = new FrameFileMaker();

        public void Dispose()
        {
            engine_.Dispose();
            files_.Dispose();
        }

        static RouteDataFormat Format(PixelDataFormat pixelFormat, params RegionOfInterest[] regions)
        {
            var sensor = new SensorDataFormat(Width, Height, ImageOrientation.Normal, new RegionOfInterestCollection(regions));
            return new RouteDataFormat(pixelFormat, sensor, FrameFlow.Normal);
        }

        /// <summary>
        /// A work item of the format; value(frame, pixel) gives each pixel, counted region after
        /// region.
        /// </summary>
        static DataWorkItem Item(RouteDataFormat format, int frames, Func<int, int, double> value)
        {
            var item = DataWorkItem.Create(1, format, frames);
            for (int frame = 0; frame < frames; frame++)
            {
                var offsets = Offsets(item, frame);
                for (int p = 0; p < offsets.Length; p++)
                    DataWorkItem.WritePixel(item.Data, offsets[p], format.FrameFormat.PixelFormat, value(frame, p));
            }
            return item;
        }

        /// <summary>The pixels of one frame of an item, region after region.</summary>
        static double[] Pixels(DataWorkItem item, int frame)
        {
            return Offsets(item, frame).Select(o => DataWorkItem.ReadPixel(item.Data, o, item.RouteFormat.FrameFormat.PixelFormat)).ToArray();
        }

        static int[] Offsets(DataWorkItem item, int frame)
        {
            var format = item.RouteFormat.FrameFormat;
            int pixelSize = PixelDataFormatInfo.Get(format.PixelFormat).Size;
            int regionOffset = frame * format.Stride;
            return format.RegionFormats.SelectMany(r =>
            {
                int start = regionOffset;
                regionOffset += r.Stride;
                return Enumerable.Range(0, r.Width * r.Height).Select(p => start + p * pixelSize);
            }).ToArray();
        }

        /// <summary>
        /// Prepares the worker on the test's engine for the input format, processes the item and
        /// tears the workspace down again.
        /// </summary>
        DataWorkItem Step(DataWorker worker, DataWorkItem item)
        {
            worker.InputFormat = item.RouteFormat;
            worker.PrepareWorkSpace(engine_, false);
            var result = worker.Process(item);
            worker.TearDownWorkspace();
            return result;
        }

        [Fact]
        public void CosmicRayFiltersRemoveASpikeAndKeepAnEdge()
        {
            var format = Format(PixelDataFormat.UInt16, new RegionOfInterest(0, Width, 1, 0, Height, 1));
            // a step edge between columns 3 and 4, and one hot pixel at (1, 2) in frame 1 only
            Func<int, int, double> value = (f, p) => (f == 1 && p == 2 * Width + 1) ? 5000 : (p % Width < 4 ? 100 : 900);

            foreach (var method in new[] { CosmicRayCorrectionMethod.Median, CosmicRayCorrectionMethod.Despeckle })
            {
                var worker = new CosmicRayCorrectionWorker { Method = method, KernelSize = 3 };
                var result = Step(worker, Item(format, 2, value));
                for (int f = 0; f < 2; f++)
                    Assert.Equal(Enumerable.Range(0, Width * Height).Select(p => p % Width < 4 ? 100d : 900d), Pixels(result, f));
            }
        }

        [Fact]
        public void ReferenceStepsSubtractAndDivideEachFrameByTheReference()
        {
            var format = Format(PixelDataFormat.UInt16, FrameFileMaker.TwoRegions);
            string reference = files_.Make("reference.spe", FrameFileMaker.TwoRegions, 1, (f, p) => 2 + p % 5);
            // frame 0 pixel 0 lies below the reference
            Func<int, int, double> input = (f, p) => f == 0 && p == 0 ? 1 : 100 * (f + 1) + p;

            var subtracted = Step(new BackGroundSubtractionWorker { ReferenceFullPath = reference }, Item(format, 2, input));
            var divided = Step(new FlatFieldWorker { ReferenceFullPath = reference }, Item(format, 2, input));

            Assert.Equal(PixelDataFormat.Float32, divided.RouteFormat.FrameFormat.PixelFormat);
            for (int f = 0; f < 2; f++)
            {
                var pixels = Enumerable.Range(0, 28);
                // a U16 difference below zero wraps round the pixel range
                Assert.Equal(pixels.Select(p => (double)(ushort)(input(f, p) - (2 + p % 5))), Pixels(subtracted, f));
                Assert.Equal(pixels.Select(p => (double)(float)(input(f, p) / (2 + p % 5))), Pixels(divided, f));
            }
        }
    }
}
