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
    public class EngineStandInTests
    {
        const int Width = FrameFileMaker.Width, Height = FrameFileMaker.Height;

        readonly McEngineClass engine_ = new McEngineClass();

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
        public void FourierTransformForwardThenInverseGivesTheFrameBack()
        {
            // a 5x3 region goes through the image transform, an 8x1 row through the 1-D one; the
            // two frames differ in shape, so each region of each frame must be inverted on its own
            var format = Format(PixelDataFormat.UInt16, new RegionOfInterest(1, 5, 1, 1, 3, 1), new RegionOfInterest(0, 8, 1, 4, 1, 1));
            Func<int, int, double> value = (f, p) => 10 + (p * (p + 2 * f)) % 7 + 3 * p;

            var transformed = Step(new FastFourierTransformProcess { Output = FastFourierTransformOutput.InPhase }, Item(format, 2, value));
            // the output is the magnitude: a region's zero frequency is the sum of its pixels
            for (int f = 0; f < 2; f++)
            {
                Assert.Equal(Enumerable.Range(0, 15).Sum(p => value(f, p)), Pixels(transformed, f)[0], 3);
                Assert.Equal(Enumerable.Range(15, 8).Sum(p => value(f, p)), Pixels(transformed, f)[15], 3);
            }
            var back = Step(new FastFourierTransformProcess { Output = FastFourierTransformOutput.InverseOnly }, transformed);

            for (int f = 0; f < 2; f++)
            {
                var pixels = Pixels(back, f);
                for (int p = 0; p < pixels.Length; p++)
                    Assert.Equal(value(f, p), pixels[p], 3);
            }
        }

        [Fact]
        public void ReverseAndAverageDerivativesRunAlongEachRow()
        {
            // the forward derivative is run in the live route's formula test
            var format = Format(PixelDataFormat.UInt16, new RegionOfInterest(0, Width, 1, 0, 2, 1));
            // row 0 is x*x, row 1 is x*x + 100
            Func<int, int, double> value = (f, p) => (p % Width) * (p % Width) + 100 * (p / Width);

            var reverse = Pixels(Step(new DerivationWorker { Method = DerivativeMethod.Reverse }, Item(format, 1, value)), 0);
            var average = Pixels(Step(new DerivationWorker { Method = DerivativeMethod.Average }, Item(format, 1, value)), 0);

            // a row's start repeats its start value, so the first reverse difference is 0
            var row = new double[] { 0, 1, 3, 5, 7, 9, 11, 13 };
            Assert.Equal(row.Concat(row), reverse);
            // the 7-point smoothed derivative of x*x is 2x wherever the window lies in the row
            Assert.Equal(new double[] { 6, 8, 6, 8 }, new[] { 3, 4, Width + 3, Width + 4 }.Select(p => average[p]));
        }

        [Fact]
        public void CrossSectionOverRowsAveragesEachColumnRoundedDown()
        {
            var format = Format(PixelDataFormat.UInt16, FrameFileMaker.TwoRegions);
            var worker = new CrossSectionWorker { Direction = CrossSectionDirection.OverRows, Method = CrossSectionMethod.Average };

            // pixels counted from 0, plus 1 in the second row of region 0, plus 10 in frame 1
            var result = Step(worker, Item(format, 2, (f, p) => (p / 8 == 1 ? p + 1 : p) + 10 * f));

            // region 0 (8x2): (x + x + 9) / 2 rounded down; region 1 (4x3 from pixel 16): (3x + 60) / 3
            for (int f = 0; f < 2; f++)
                Assert.Equal(Enumerable.Range(0, 8).Select(x => x + 4d).Concat(Enumerable.Range(0, 4).Select(x => x + 20d)).Select(v => v + 10 * f), Pixels(result, f));
        }
    }
}
