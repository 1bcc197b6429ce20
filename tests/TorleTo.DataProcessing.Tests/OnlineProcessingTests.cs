using System;
using System.Linq;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;
using TorleTo.SupportServices.Validation;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// Online processing in the live route (jobs L10, L11, L15; L16's bad formula): the host sets
    /// the settings, feeds frames and reads the result file back. The host's sensor has region 0
    /// (8x2 at 0,0; pixels 0..15, row after row) and region 1 (4x3 at 2,3; pixels 16..27).
    /// </summary>
    public class OnlineProcessingTests
    {
        private const string CrossSection = "Camera.Experiment.OnlineProcessing.CrossSection.";
        private const string FrameCombination = "Camera.Experiment.OnlineProcessing.FrameCombination.";
        private const string Formulas = "Camera.Experiment.OnlineProcessing.Formulas.";

        /// <summary>Every stored pixel within 1e-3 of the expected one.</summary>
        private static void AssertPixels(float[][][] expected, float[][][] actual)
        {
            Assert.Equal(expected.Select(f => f.Select(r => r.Length)), actual.Select(f => f.Select(r => r.Length)));
            for (int k = 0; k < expected.Length; k++)
                for (int r = 0; r < expected[k].Length; r++)
                    for (int i = 0; i < expected[k][r].Length; i++)
                        Assert.True(Math.Abs(expected[k][r][i] - actual[k][r][i]) < 1e-3,
                            string.Format("frame {0} region {1} pixel {2}: {3} != {4}", k, r, i, expected[k][r][i], actual[k][r][i]));
        }

        [Theory]
        [InlineData(CrossSectionDirection.Vertical, CrossSectionMethod.Total)]
        [InlineData(CrossSectionDirection.Horizontal, CrossSectionMethod.Mean)]
        [InlineData(CrossSectionDirection.Both, CrossSectionMethod.Mean)]
        public void L10_CrossSectionCollapsesRowsColumnsOrAWindowOfFrames(CrossSectionDirection direction, CrossSectionMethod method)
        {
            using (var host = LiveRouteHost.Create())
            {
                host.Set(CrossSection + "Enabled", true);
                host.Set(CrossSection + "Direction", direction);
                host.Set(CrossSection + "Method", method);
                host.Set(CrossSection + "FrameCrossSectionSize", 3);
                bool overFrames = direction == CrossSectionDirection.Both;

                // Frame k, pixel p: 1000 (k + 1) + p.
                LiveRouteHost.StoredFile file = host.AcquireAndRead(LiveRouteHost.Frames(overFrames ? 4 : 2), 2);

                float[][][] expected;
                if (direction == CrossSectionDirection.Vertical)
                    // Row sums: region 0 rows 1000k'+0..7 and +8..15, region 1 rows of 4 from pixel 16.
                    expected = new[] { new[] { new[] { 8028f, 8092f }, new[] { 4070f, 4086f, 4102f } },
                                       new[] { new[] { 16028f, 16092f }, new[] { 8070f, 8086f, 8102f } } };
                else if (direction == CrossSectionDirection.Horizontal)
                    // Column means: region 0 (p, p + 8) -> 1004 + x, region 1 (16, 20, 24) + x -> 1020 + x.
                    expected = new[] { new[] { new[] { 1004f, 1005, 1006, 1007, 1008, 1009, 1010, 1011 }, new[] { 1020f, 1021, 1022, 1023 } },
                                       new[] { new[] { 2004f, 2005, 2006, 2007, 2008, 2009, 2010, 2011 }, new[] { 2020f, 2021, 2022, 2023 } } };
                else
                    // A window of 3 frames, one region mean each (1007.5 -> 1007, 1021.5 -> 1021);
                    // the first two frames only fill the window.
                    expected = new[] { new[] { new[] { 1007f, 2007, 3007 }, new[] { 1021f, 2021, 3021 } },
                                       new[] { new[] { 2007f, 3007, 4007 }, new[] { 2021f, 3021, 4021 } } };
                Assert.Equal(expected, file.Pixels);
            }
        }

        [Theory]
        [InlineData(FrameCombinationMethod.Accumulate, PixelDataFormat.Unsigned32, 1)]
        [InlineData(FrameCombinationMethod.Average, PixelDataFormat.Float32, 3)]
        public void L11_EveryNFramesGiveOneCombinedFrameAndAPartialLastGroupIsNotStored(FrameCombinationMethod method, PixelDataFormat type, int divisor)
        {
            using (var host = LiveRouteHost.Create())
            {
                host.Set(FrameCombination + "FramesCombined", 3L);
                host.Set(FrameCombination + "Method", method);
                string path = host.SaveResultTo("result.spe");
                var frames = LiveRouteHost.Frames(7);

                // Three frames are asked for, but the seventh frame only starts a third group.
                DataProcessingResult result = host.Acquire(frames, 3);

                Assert.True(result.Aborted);
                LiveRouteHost.StoredFile file = LiveRouteHost.Read(path);
                Assert.Equal(type, file.DataType);
                // Frames 1..3 and 4..6: 6000 + 3p and 15000 + 3p summed, 2000 + p and 5000 + p averaged.
                var sums = new[] { 6000, 15000 }.Select(s => Enumerable.Range(0, LiveRouteHost.FramePixels)
                    .Select(p => (ushort)((s + 3 * p) / divisor)).ToArray());
                Assert.Equal(LiveRouteHost.Split(sums), file.Pixels);
            }
        }

        /// <summary>Sets the formula, switches formulas on and checks that the settings validate.</summary>
        private static DataProcessFormulaInfo SetFormula(LiveRouteHost host, string formula)
        {
            host.Set(Formulas + "Enabled", true);
            host.Set(Formulas + "CustomFormula", formula);
            Assert.Empty(host.Manager.Validate());
            return host.Get<DataProcessFormulaInfo>(Formulas + "ProcessingInformation");
        }

        [Fact]
        public void L15_HistoryFilesConstantsAndTheCorrectionsRunPerFrame()
        {
            using (var host = LiveRouteHost.Create())
            {
                string bg = host.Reference("bg.spe", p => p), flat = host.Reference("flat.spe", p => 2);
                // A two-pixel cluster at sensor (3,0)+(3,1): pixels 3 and 11.
                string map = FrameFileMaker.DefectMap(host.Folder, new[] { "1,P,3,0,1", "1,P,3,1,1" }, new string[0], new string[0], new string[0]);
                DataProcessFormulaInfo info = SetFormula(host,
                    "c = correctcosmicrays(input, despecklefilter, 3)\n" +
                    "m = correctblemishes(c, \"" + map + "\")\n" +
                    "b = correctbackground(m, \"" + bg + "\")\n" +
                    "f = correctflatfield(b, \"" + flat + "\")\n" +
                    "output = f * 4 - f{t-1} + \"" + bg + "\"");
                Assert.Equal(new[] { "Cosmic Ray Correction", "Blemish Correction", "Background Correction", "Flatfield Correction" },
                    info.Formula.Take(4).Select(d => d.Name));

                // Frame k is flat at V = 1000 (k + 1), with the cluster and a lone spike at pixel 14
                // (sensor 6,1) at 60000: despeckle takes the spike, the blemish map the cluster.
                // Then (V - p) / 2 after background and flat field, and the output is
                // 2 (V - p) - (V' - p) / 2 + p = 2 V - V' / 2 - p / 2 with V' of the frame before.
                var frames = LiveRouteHost.Frames(3, (k, p) => p == 3 || p == 11 || p == 14 ? 60000 : 1000 * (k + 1));
                LiveRouteHost.StoredFile file = host.AcquireAndRead(frames, 2);

                AssertPixels(LiveRouteHost.Split(2, (k, p) => (k == 0 ? 3500 : 5000) - p / 2f), file.Pixels);
            }
        }

        [Fact]
        public void L15_PointwiseMathMaxMinThresholdAndReduceRunPerFrame()
        {
            using (var host = LiveRouteHost.Create())
            {
                SetFormula(host,
                    "r = sqrt(as32bitfloat(input))\n" +
                    "y = max(min(exp(log(r) * 2), 400), 16)\n" +
                    "t = threshold(y, reduce(y, average))\n" +
                    "output = t + log10(r ^ 3)");

                // Pixel p is n^2 with n = p + 1; y = n^2 held within 16..400. The region means of
                // y are (4 * 16 + 25 + 36 + ... + 256) / 16 = 95.625 and (289 + 324 + 361 + 9 * 400) / 12
                // = 381.17, so threshold zeroes n <= 9 in region 0 and n <= 19 in region 1.
                LiveRouteHost.StoredFile file = host.AcquireAndRead(LiveRouteHost.Frames(2, (k, p) => (p + 1) * (p + 1)), 2);

                AssertPixels(LiveRouteHost.Split(2, (k, p) =>
                {
                    int n = p + 1;
                    float t = n <= 9 || (n >= 17 && n <= 19) ? 0 : Math.Min(n * n, 400);
                    return t + 3 * (float)Math.Log10(n);
                }), file.Pixels);
            }
        }

        [Fact]
        public void L15_FrameCombinationRegionsOrientationFourierDerivativeAndBinningRunPerFrame()
        {
            using (var host = LiveRouteHost.Create())
            {
                SetFormula(host,
                    "s = combineframes(as32bit(input), sum, 2)\n" +
                    "c = correctorientation(s<1>[2,4,0,2], verticalflip)\n" +
                    "f = inversefft(fft(as32bitfloat(c), magnitude))\n" +
                    "output = softwarebin(as16bit(f + differentiate(f, forward) * 100), 2, 1)");

                // Frame k, pixel p: 1000 (k + 1) + p; frames 1+2 and 3+4 sum to 3000 + 2p and 7000 + 2p.
                // Region 0, columns 2..5 of both rows, rows swapped: 3020 3022 3024 3026 / 3004 .. 3010.
                // Plus 100 times the forward difference (2 2 2 0): 3220 3222 3224 3026 / 3204 3206 3208 3010,
                // binned by two columns: 6442 6250 / 6410 6218.
                LiveRouteHost.StoredFile file = host.AcquireAndRead(LiveRouteHost.Frames(4), 2);

                Assert.Equal(PixelDataFormat.Unsigned16, file.DataType);
                Assert.Equal(new[] { new[] { new[] { 6442f, 6250, 6410, 6218 } }, new[] { new[] { 14442f, 14250, 14410, 14218 } } },
                    file.Pixels);
            }
        }

        [Fact]
        public void L15_FormulasSwitchedOnBeforeAnyFormulaIsSetPassTheFramesThrough()
        {
            using (var host = LiveRouteHost.Create())
            {
                host.Set(Formulas + "Enabled", true);
                var frames = LiveRouteHost.Frames(2);

                Assert.Equal(LiveRouteHost.Split(frames), host.AcquireAndRead(frames).Pixels);
            }
        }

        [Fact]
        public void L16_AFormulaStepThatDoesNotFitTheRoutesInputFailsItsSettingWithItsLine()
        {
            using (var host = LiveRouteHost.Create())
            {
                // The crop is 10 pixels wide, the regions 8 and 4; the blank line still counts.
                const string formula = "a = input + 1\n\noutput = a[0,10,0,2]";
                host.Set(Formulas + "Enabled", true);
                host.Set(Formulas + "CustomFormula", formula);

                ValidationResult failed = Assert.Single(host.Manager.Validate());
                Assert.Equal(Formulas + "CustomFormula", failed.FailedSetting.Name);
                var step = Assert.Single(((DataProcessConstraint)failed.FailedErrorConstraint).ValidateFormula(formula).DataProcessFailure.Errors);
                Assert.Equal(3, step.LineNumber);
                Assert.Equal(new[] { DataProcessError.InputFrameRegionOutOfBounds }, step.Errors);
            }
        }
    }
}
