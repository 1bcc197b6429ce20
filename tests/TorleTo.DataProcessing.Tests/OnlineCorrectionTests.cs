/*
 * Checks each online correction of the live route end to end. Every test builds a LiveRouteHost
 * and writes any reference or defect-map file into its folder. It then switches the correction on
 * through settings under the Corrections prefix, feeds synthetic frames through AcquireAndRead,
 * and compares the stored pixels, data type, regions or orientation with values rebuilt here.
 * SensorFrame builds an input frame from sensor coordinates. Expected and LiveRouteHost.Split
 * reshape flat frames into the frame, region, pixel nesting that StoredFile.Pixels is compared in,
 * and Transform moves region pixels for the orientation checks. Each host lives in a using block,
 * so it is disposed at the end of its test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using Xunit;
using FileInfo = TorleTo.DataStorage.FileInfo;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// Online corrections switched on through their settings in the live route (jobs L3-L9, L14):
    /// frames acquired to a result file and read back.
    /// </summary>
    public class OnlineCorrectionTests
    {
        /// <summary>
        /// Shared prefix of the correction settings; each test appends the correction and setting
        /// name, as in BackgroundCorrection.Enabled.
        /// </summary>
        private const string Corrections = "Camera.Experiment.OnlineCorrections.";

        /// <summary>
        /// One frame of the host's two regions (region after region) from a value per sensor
        /// pixel (x, y).
        /// </summary>
        private static ushort[] SensorFrame(Func<int, int, int> value)
        {
            // Walks each region row after row: index i lies at x = X + i % Width, y = Y + i /
            // Width. For region 1 (4 wide at 2,3), i = 5 gives sensor (3, 4), the pixel L6 spikes
            // in frame 0. Values are cast to ushort, so they have to stay within 0..65535.
            return LiveRouteHost.Regions
                .SelectMany(r => Enumerable.Range(0, r.Height * r.Width).Select(i => (ushort)value(r.X + i % r.Width, r.Y + i / r.Width)))
                .ToArray();
        }

        /// <summary>Expected pixels: per frame, each region's pixels, from pixel(input pixel, index).</summary>
        private static float[][][] Expected(IList<ushort[]> frames, Func<int, int, float> pixel)
        {
            // The lambda gets frame k and the frame-wide index p, so pixel sees both the input
            // value frames[k][p] and p. Split then groups the results per frame and per region.
            return LiveRouteHost.Split(frames.Count, (k, p) => pixel(frames[k][p], p));
        }

        [Fact]
        public void L3_BackgroundIsSubtractedAndAnUnderflowWraps()
        {
            using (var host = LiveRouteHost.Create())
            {
                // Reference pixel 0 is 5000, larger than input pixel 0 of either frame, so the
                // subtraction goes below zero there. Every other pixel subtracts its own index.
                string reference = host.Reference("background.spe", p => p == 0 ? 5000 : p);
                host.Set(Corrections + "BackgroundCorrection.Enabled", true);
                host.Set(Corrections + "BackgroundCorrection.ReferenceFile", reference);
                var frames = LiveRouteHost.Frames(2);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                Assert.Equal(PixelDataFormat.Unsigned16, file.DataType);
                // The int difference is cast to ushort unchecked, so it wraps: frame 0 pixel 0
                // gives (ushort)(1000 - 5000) = 61536, and the stored type stays Unsigned16.
                Assert.Equal(Expected(frames, (v, p) => (ushort)(v - (p == 0 ? 5000 : p))), file.Pixels);
            }
        }

        [Fact]
        public void L4_FrameIsDividedByTheFlatFieldIntoFloats()
        {
            using (var host = LiveRouteHost.Create())
            {
                // Divisors cycle 1, 2, 3, 4 along the frame and are never zero.
                string reference = host.Reference("flat.spe", p => 1 + p % 4);
                host.Set(Corrections + "FlatfieldCorrection.Enabled", true);
                host.Set(Corrections + "FlatfieldCorrection.ReferenceFile", reference);
                var frames = LiveRouteHost.Frames(2);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                Assert.Equal(PixelDataFormat.Float32, file.DataType);
                // Divides in double, then casts to float; for example, frame 0 pixel 3 gives 1003
                // / 4 = 250.75.
                Assert.Equal(Expected(frames, (v, p) => (float)((double)v / (1 + p % 4))), file.Pixels);
            }
        }

        [Fact]
        public void L5_DefectPixelsRowsColumnsAndClustersAreReplacedFromGoodNeighbours()
        {
            using (var host = LiveRouteHost.Create())
            {
                // Sensor pixels: a pixel (1,1), a cluster (3,0)+(3,1), a row run (6..7,0) in region 0,
                // a column run (3, 3..5) in region 1.
                string map = FrameFileMaker.DefectMap(host.Folder, new[] { "1,P,3,0,1", "1,P,3,1,1" }, new[] { "3,3,3" }, new[] { "6,0,2" }, new[] { "1,1" });
                // The same eight sensor positions the map describes, listed here so the frames
                // below can put 60000 on exactly those pixels.
                var defects = new HashSet<Tuple<int, int>>(new[] { Tuple.Create(1, 1), Tuple.Create(3, 0), Tuple.Create(3, 1),
                    Tuple.Create(6, 0), Tuple.Create(7, 0), Tuple.Create(3, 3), Tuple.Create(3, 4), Tuple.Create(3, 5) });
                host.Set(Corrections + "BlemishCorrection.Enabled", true);
                host.Set(Corrections + "BlemishCorrection.DefinitionFile", map);
                // Good pixels rise along x only, so every neighbour fill gives back the clean value.
                var clean = Enumerable.Range(0, 2).Select(k => SensorFrame((x, y) => 100 * (k + 1) + 7 * x)).ToArray();
                // Input equals the clean frames everywhere but the defects, so the result matches
                // clean only if each defect is filled from good pixels.
                var frames = Enumerable.Range(0, 2)
                    .Select(k => SensorFrame((x, y) => defects.Contains(Tuple.Create(x, y)) ? 60000 : 100 * (k + 1) + 7 * x)).ToArray();

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                // Compared with the clean frames grouped per region; the data type is not checked
                // here.
                Assert.Equal(LiveRouteHost.Split(clean), file.Pixels);
            }
        }

        [Fact]
        public void L16_ADefectMapForAnotherActiveAreaOrForNoneFailsValidation()
        {
            using (var host = LiveRouteHost.Create())
            {
                // A map with a single pixel defect and an ActiveArea line of 8,6 that matches the
                // host sensor, so validation passes at first.
                string map = FrameFileMaker.DefectMap(host.Folder, new string[0], new string[0], new string[0], new[] { "1,1" });
                host.Set(Corrections + "BlemishCorrection.Enabled", true);
                host.Set(Corrections + "BlemishCorrection.DefinitionFile", map);
                Assert.Empty(host.Manager.Validate());

                // A mismatch flags the sensor's size settings; a map without an active area only itself.
                Func<IEnumerable<string>> flagged = () => Assert.Single(host.Manager.Validate(),
                    v => v.FailedSetting.Name == Corrections + "BlemishCorrection.DefinitionFile").ConstraintErrors.Select(s => s.Name);
                // lines is read once, so both rewrites below start from the original map and the
                // second filter still finds the ActiveArea,8,6 line.
                var lines = File.ReadAllLines(map);
                // A height of 5 against the sensor's 6 makes the DefinitionFile setting fail, with
                // the sensor height among its constraint errors.
                File.WriteAllLines(map, lines.Select(l => l == "ActiveArea,8,6" ? "ActiveArea,8,5" : l));
                Assert.Contains("Camera.Sensor.Layout.ActiveArea.Height", flagged());

                // With the ActiveArea line gone the map still fails on its own, since flagged
                // asserts one failure, but the failure no longer names the sensor height.
                File.WriteAllLines(map, lines.Where(l => l != "ActiveArea,8,6"));
                Assert.DoesNotContain("Camera.Sensor.Layout.ActiveArea.Height", flagged());
            }
        }

        /// <summary>
        /// Median runs with a kernel of 3 and Slider with 7; in both cases the spike has to go
        /// while the x ramp comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData(CosmicRayCorrectionMethod.Median, 3)]
        [InlineData(CosmicRayCorrectionMethod.Slider, 7)]
        public void L6_AOnePixelSpikeIsRemoved(CosmicRayCorrectionMethod method, int kernel)
        {
            using (var host = LiveRouteHost.Create())
            {
                host.Set(Corrections + "CosmicRayCorrection.Enabled", true);
                host.Set(Corrections + "CosmicRayCorrection.Method", method);
                host.Set(Corrections + "CosmicRayCorrection.KernelSize", kernel);
                // A ramp along x (which the filters keep) with a spike in the middle row of
                // region 1, at x = 3 in frame 0 and x = 4 in frame 1.
                var clean = Enumerable.Range(0, 2).Select(k => SensorFrame((x, y) => 100 * (k + 1) + 10 * x)).ToArray();
                // Region 1 spans y 3..5, so y = 4 is its middle row and the spike at x 3 or 4 has
                // good neighbours on every side.
                var frames = Enumerable.Range(0, 2).Select(k => SensorFrame((x, y) =>
                    x == 3 + k && y == 4 ? 9000 : 100 * (k + 1) + 10 * x)).ToArray();

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                Assert.Equal(LiveRouteHost.Split(clean), file.Pixels);
            }
        }

        [Theory]
        [InlineData(IntensityCalibrationNormalization.Off)]
        [InlineData(IntensityCalibrationNormalization.NormalizeWithExposureTime)]
        [InlineData(IntensityCalibrationNormalization.NormalizeWithGain)]
        public void L7_FramesAreCalibratedWithTheReferenceAndNormalized(IntensityCalibrationNormalization normalization)
        {
            using (var host = LiveRouteHost.Create())
            {
                // Reference factors cycle 1, 2, 3 along the frame.
                string reference = host.Reference("calibration.spe", p => 1 + p % 3);
                // The switch and the normalization are Spectrometer settings; only the reference
                // file sits under the camera corrections prefix.
                host.Set("Spectrometer.Experiment.IntensityCalibration.Enabled", true);
                host.Set(Corrections + "IntensityCalibration.ReferenceFile", reference);
                host.Set("Spectrometer.Experiment.IntensityCalibration.Normalization", normalization);
                var frames = LiveRouteHost.Frames(2);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                // Calibrated = frame x reference; normalized per region to a maximum of 1, or
                // per frame so that the largest calibrated pixel becomes the largest input pixel.
                var calibrated = Expected(frames, (v, p) => (float)(v * (1 + p % 3)));
                // Scale per region r of frame k: Off keeps 1, exposure time divides by the
                // region's own maximum, and gain uses one factor for the whole frame. For frame 0
                // under gain, the largest input pixel is 1027 and the largest calibrated one is
                // 1026 x 3 = 3078 at p = 26, so every pixel is multiplied by 1027 / 3078.
                var expected = calibrated.Select((f, k) => f.Select(r =>
                {
                    double scale = normalization == IntensityCalibrationNormalization.Off ? 1
                        : normalization == IntensityCalibrationNormalization.NormalizeWithExposureTime ? 1.0 / r.Max()
                        : (double)frames[k].Max() / f.Max(region => region.Max());
                    return r.Select(c => (float)(c * scale)).ToArray();
                }).ToArray()).ToArray();
                Assert.Equal(PixelDataFormat.Float32, file.DataType);
                Assert.Equal(expected, file.Pixels);
            }
        }

        [Fact]
        public void L8_SoftwareBinningSumsBlocksIntoTheBinnedRegions()
        {
            using (var host = LiveRouteHost.Create())
            {
                // Region 0 covers the whole 8x2 first region with bin 2 on both axes. Region 1
                // keeps 4x3 at x 2, y 3, with bin 2 across and 1 down.
                var binned = new[] { new RegionOfInterest(0, 8, 2, 0, 2, 2), new RegionOfInterest(2, 4, 2, 3, 3, 1) };
                host.Set("Camera.Acquisition.ResultantRegionsOfInterestFromExperiment", new RegionOfInterestCollection(binned));
                // Binning is done in software on full-resolution frames, and the file stores the
                // binned regions.
                host.Set("Camera.ReadoutControl.RegionsOfInterest.BinningProvider", FeatureProvider.Software);
                var frames = LiveRouteHost.Frames(2);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                Assert.Equal(binned, file.Regions);
                // Region 0 (8x2) in 2x2 blocks; region 1 (4x3, pixels from 16) in 2x1 blocks.
                var expected = frames.Select(f => new[]
                {
                    Enumerable.Range(0, 4).Select(b => (float)(f[2 * b] + f[2 * b + 1] + f[8 + 2 * b] + f[9 + 2 * b])).ToArray(),
                    Enumerable.Range(0, 6).Select(b => (float)(f[16 + 2 * b] + f[17 + 2 * b])).ToArray(),
                }).ToArray();
                // A region 0 block adds two columns of both rows, with row 1 starting at index 8;
                // frame 0 block 0 is 1000 + 1001 + 1008 + 1009 = 4018. Region 1 has an even width,
                // so its pairs never cross a row.
                Assert.Equal(expected, file.Pixels);
            }
        }

        [Theory]
        [InlineData(ImageOrientation.FlipV, false)]
        [InlineData(ImageOrientation.Rotate, true)]
        public void L9_ResultIsFlippedOrRotatedAndItsRegionsFollow(ImageOrientation orientation, bool throughNormalize)
        {
            using (var host = LiveRouteHost.Create())
            {
                // Either the general NormalizeOrientation switch or the correction's own Enabled
                // setting is turned on; both take the ManualOrientation value.
                host.Set(throughNormalize ? "Camera.Acquisition.NormalizeOrientation" : Corrections + "OrientationCorrection.Enabled", true);
                host.Set("Experiment.Acquisition.OnlineCorrection.ManualOrientation", orientation);
                var frames = LiveRouteHost.Frames(2);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                // The sensor keeps its size; the file records the orientation its data now has.
                var info = new FileInfo(Path.Combine(host.Folder, "result.spe"));
                Assert.Equal(orientation, info.Orientation);
                info.Close();
                var input = LiveRouteHost.Split(frames);
                // FlipV mirrors the regions on the 6-high sensor: region 0 (2 high at y 0) moves
                // to y 6 - 0 - 2 = 4, and region 1 (3 high at y 3) moves to y 0.
                if (orientation == ImageOrientation.FlipV)
                {
                    // Rows reversed within each region; the regions mirror on the 6-high sensor.
                    Assert.Equal(new[] { new RegionOfInterest(0, 8, 1, 4, 2, 1), new RegionOfInterest(2, 4, 1, 0, 3, 1) }, file.Regions);
                    // The target (h - 1 - y) * w + x reverses the rows, so in the 8x2 region 0,
                    // pixel 0 goes to index 8.
                    Assert.Equal(input.Select(f => f.Select((r, i) => Transform(r, LiveRouteHost.Regions[i], (x, y, w, h) => (h - 1 - y) * w + x)).ToArray()), file.Pixels);
                }
                else
                {
                    // A quarter turn clockwise: pixel (x, y) of a w x h region goes to (h-1-y, x) of an h x w one.
                    Assert.Equal(new[] { new RegionOfInterest(4, 2, 1, 0, 8, 1), new RegionOfInterest(0, 3, 1, 2, 4, 1) }, file.Regions);
                    // The target x * h + (h - 1 - y) writes each old column as a new row read
                    // bottom up; in region 0, (0,0) goes to 1 and (0,1) to 0.
                    Assert.Equal(input.Select(f => f.Select((r, i) => Transform(r, LiveRouteHost.Regions[i], (x, y, w, h) => x * h + (h - 1 - y))).ToArray()), file.Pixels);
                }
            }
        }

        /// <summary>Moves each pixel (x, y) of a region to the output index target(x, y, w, h).</summary>
        private static float[] Transform(float[] pixels, RegionOfInterest region, Func<int, int, int, int, int> target)
        {
            // Every input index is written once; the output is complete only when target is a
            // permutation of 0..w*h-1, as both lambdas above are.
            var output = new float[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
                output[target(i % region.Width, i / region.Width, region.Width, region.Height)] = pixels[i];
            return output;
        }

        [Fact]
        public void L14_ALiveDataHandlerSeesEveryFrameAndItsChangeReachesTheResult()
        {
            using (var host = LiveRouteHost.Create())
            {
                var seen = new List<long>();
                // Records each work item's ID and overwrites the first two bytes of its data, the
                // first pixel, with 7 x ID.
                host.Manager.ModifyLiveData += (s, e) =>
                {
                    seen.Add(e.WorkItem.ID);
                    BitConverter.TryWriteBytes(e.WorkItem.Data.AsSpan(0), (ushort)(7 * e.WorkItem.ID));
                };
                // Live data is switched on after the handler is attached, so the handler is in
                // place before any frame arrives.
                host.Set("ExperimentAcquisitionLiveDataEnable", true);
                var frames = LiveRouteHost.Frames(3);

                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames);

                // One call per frame, with IDs 1, 2, 3 in order.
                Assert.Equal(new long[] { 1, 2, 3 }, seen);
                // Only pixel 0 of region 0 changes, to 7, 14 and 21; all other pixels pass through
                // unchanged.
                Assert.Equal(Expected(frames, (v, p) => v).Select((f, k) => { f[0][0] = 7 * (k + 1); return f; }), file.Pixels);
            }
        }
    }
}
