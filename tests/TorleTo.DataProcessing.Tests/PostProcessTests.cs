/*
 * Checks the post-process classes for background, flat field, blemish and cosmic ray correction on
 * frame files written by a FrameFileMaker. The maker's RunToEnd runs a post-process to completion
 * and returns each output frame as doubles, with the output's regions and its history element. The
 * same background class is also used to check validation of a bad reference, refusal of an output
 * path equal to the input, and a cancelled run. Frames are built from functions of frame index f
 * and pixel index p, so each expected value is computed the same way.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TorleTo.SensingDevices;
using Xunit;
using static TorleTo.DataProcessing.Tests.FrameFileMaker;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// Post-processing of stored frame files, part 1 (reference corrections): input files made
    /// through the library, DoIt run to completion, the output file read back.
    /// </summary>
    public class PostProcessTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so each test has
        /// its own maker.
        /// </summary>
        private readonly FrameFileMaker files_ = new FrameFileMaker();

        public void Dispose()
        {
            files_.Dispose();
        }

        [Fact]
        public void P1_BackgroundSubtractionTakesTheReferenceFromEveryFrame()
        {
            // Frame f, pixel p holds 100 + 10 f + p; tracking numbers are written so that the
            // output's can be checked.
            string input = files_.Make("in.spe", TwoRegions, 3, (f, p) => 100 + 10 * f + p, tracking: true);
            string reference = files_.Make("dark.spe", TwoRegions, 1, (f, p) => p % 5);
            var background = new BackGroundPostProcess();
            background.InputFileToRead = input;
            background.ReferenceFileName = reference;
            int edits = 0;
            // Counts how often the output file's XML is offered for editing.
            background.EditSpeXml += (s, e) => edits++;

            Assert.True(background.Validate().IsValid);
            // TryIt previews the first frame, which must equal the run's first frame.
            double[] tried = Pixels(background.TryIt());
            double[][] frames = files_.RunToEnd(background, input, out RegionOfInterest[] regions, out XElement history);

            Assert.Equal(3, frames.Length);
            for (int f = 0; f < 3; f++)
                Assert.Equal(Enumerable.Range(0, 28).Select(p => (double)(100 + 10 * f + p - p % 5)), frames[f]);
            Assert.Equal(frames[0], tried);
            Assert.Equal(TwoRegions, regions);
            Assert.Equal(new long[] { 1, 2, 3 }, TrackingNumbers(background.OutputFileToWrite));
            Assert.Equal("BackgroundCorrection", history.Name.LocalName);
            Assert.Equal(reference, (string)history.Attribute("reference"));
            // The output file's XML is offered for editing once, after a preview and a run.
            Assert.Equal(1, edits);
        }

        [Fact]
        public void ValidateReportsAWrongReference()
        {
            string input = files_.Make("in.spe", TwoRegions, 1, (f, p) => p);
            var background = new BackGroundPostProcess();
            background.InputFileToRead = input;

            // Other regions: an error, and DoIt refuses to start.
            background.ReferenceFileName = files_.Make("regions.spe", FullSensor, 1, (f, p) => 0);
            // The reference's regions differ from the input's, which is an error.
            ValidationResults result = background.Validate();
            Assert.False(result.IsValid);
            Assert.Equal(Errors.RegionNotEqual, result.FailedError);
            background.OutputFileToWrite = Path.Combine(files_.Folder, "out.spe");
            // DoIt refuses and creates no output file.
            Assert.False(background.DoIt());
            Assert.False(File.Exists(background.OutputFileToWrite));

            // The same regions on another sensor: warnings only.
            string other = Path.Combine(files_.Folder, "sensor.spe");
            // The same regions on a sensor 2 pixels wider and 1 row taller.
            FrameFileMaker.Write(other, Width + 2, Height + 1, TwoRegions, 1, (f, p) => 0);
            background.ReferenceFileName = other;
            result = background.Validate();
            // Warnings alone already make the result not valid, while FailedError stays None; both
            // sensor warnings are set as flags.
            Assert.False(result.IsValid);
            Assert.Equal(Errors.None, result.FailedError);
            Assert.Equal(Warnings.SensorHeightDoNotMatch | Warnings.SensorWidthtDoNotMatch, result.FailedWarning);

            // A reference removed after it was chosen.
            File.Delete(other);
            // The reference file's existence is checked again on each Validate.
            result = background.Validate();
            Assert.False(result.IsValid);
            Assert.Equal(Errors.FileDoesNotExist, result.FailedError);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CancelledRunLeavesNoOutputFile(bool atOnce)
        {
            // Enough 1 MB frames that the run is still busy when the first frame is stored; the
            // cancel comes from the first progress report or right after DoIt.
            var large = new[] { new RegionOfInterest(0, 1024, 1, 0, 512, 1) };
            string input = Path.Combine(files_.Folder, "large.spe");
            FrameFileMaker.Write(input, 1024, 512, large, 40, (f, p) => p);
            string reference = Path.Combine(files_.Folder, "dark.spe");
            FrameFileMaker.Write(reference, 1024, 512, large, 1, (f, p) => 1);
            var background = new BackGroundPostProcess();
            background.InputFileToRead = input;
            background.ReferenceFileName = reference;
            background.OutputFileToWrite = Path.Combine(files_.Folder, "out.spe");
            // Set by the completion event, which the test waits for with a 60 second limit.
            var done = new ManualResetEventSlim();
            AsyncCompletedEventArgs completion = null;
            bool cancelled = false;
            PostProcessingState? stateAtCancel = null;
            // Tries to cancel at each progress report; the state is recorded only when CancelIt
            // succeeds.
            background.ProgressChanged += (s, e) =>
            {
                if (background.CancelIt())
                {
                    cancelled = true;
                    stateAtCancel = background.PostProcessState;
                }
            };
            background.PostProcessCompletedEvent += (s, e) => { completion = e; done.Set(); };

            Assert.True(background.DoIt());
            // The or keeps a cancel already made from a progress report.
            cancelled |= atOnce && background.CancelIt();
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));

            Assert.True(cancelled);
            Assert.True(completion.Cancelled);
            // While the worker still ran, the run was not reported done, so no new run could start over it.
            if (!atOnce)
                Assert.Equal(PostProcessingState.CancelRequest, stateAtCancel);
            // Right after the completion event the run ends as cancelled and its partial output
            // is deleted.
            Assert.True(SpinWait.SpinUntil(() => background.PostProcessState == PostProcessingState.CancelDone
                && !File.Exists(background.OutputFileToWrite), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void AnOutputNamedLikeTheInputIsRefusedAndAnotherIsTaken()
        {
            string input = files_.Make("in.spe", TwoRegions, 1, (f, p) => p);
            var background = new BackGroundPostProcess();
            background.InputFileToRead = input;

            // Setting the output to the input path throws, and the next valid path is then taken
            // unchanged.
            Assert.Throws<ArgumentException>(() => background.OutputFileToWrite = input);
            string output = Path.Combine(files_.Folder, "out.spe");
            background.OutputFileToWrite = output;
            Assert.Equal(output, background.OutputFileToWrite);
        }

        [Fact]
        public void P2_FlatFieldDividesEveryFrameByTheReference()
        {
            // 12 is divisible by each divisor 1..4, so every quotient is whole: frame 1, pixel 2
            // gives 12 * 3 * 2 / 3 = 24.
            string input = files_.Make("in.spe", TwoRegions, 2, (f, p) => 12 * (p + 1) * (f + 1));
            string reference = files_.Make("flat.spe", TwoRegions, 1, (f, p) => 1 + p % 4);
            var flatField = new FlatFieldPostProcess();
            flatField.InputFileToRead = input;
            flatField.ReferenceFileName = reference;

            double[][] frames = files_.RunToEnd(flatField, input, out RegionOfInterest[] regions, out XElement history);

            for (int f = 0; f < 2; f++)
                Assert.Equal(Enumerable.Range(0, 28).Select(p => 12.0 * (p + 1) * (f + 1) / (1 + p % 4)), frames[f]);
            Assert.Equal(TwoRegions, regions);
            Assert.Equal("FlatfieldCorrection", history.Name.LocalName);
            Assert.Equal(reference, (string)history.Attribute("reference"));
        }

        [Fact]
        public void P3_BlemishCorrectionReplacesTheMappedDefectsFromGoodNeighbours()
        {
            // Rows of constant value 100 + 10*y; column 6 and pixel (3,2) are hot.
            string input = files_.Make("in.spe", FullSensor, 2, (f, p) => p % Width == 6 || p == 2 * Width + 3 ? 4000 : 100 + 10 * (p / Width));
            // The map lists column 6 and the lone pixel (3,2) as defects.
            string map = DefectMap(files_.Folder, new string[0], new[] { "6,0,6" }, new string[0], new[] { "3,2" });
            var blemish = new BlemishPostProcess();
            blemish.InputFileToRead = input;
            blemish.ReferenceFileName = map;

            Assert.True(blemish.Validate().IsValid);
            double[][] frames = files_.RunToEnd(blemish, input, out RegionOfInterest[] regions, out XElement history);

            foreach (double[] frame in frames)
            {
                for (int p = 0; p < Width * Height; p++)
                {
                    // Every other pixel, the repaired column included, must equal its row's
                    // constant.
                    if (p != 2 * Width + 3)
                        Assert.Equal(100 + 10 * (p / Width), frame[p]);
                }
                // The lone pixel's neighbours lie in rows 1 to 3, worth 110 to 130, so its
                // replacement must fall in that range.
                Assert.InRange(frame[2 * Width + 3], 110, 130);
            }
            Assert.Equal(FullSensor, regions);
            Assert.Equal("BlemishCorrection", history.Name.LocalName);
            Assert.Equal(map, (string)history.Attribute("definition"));
        }

        [Fact]
        public void P4_CosmicRayCorrectionRemovesASpike()
        {
            // A smooth ramp x + y with a spike at (4,3) in the second frame.
            string input = files_.Make("in.spe", FullSensor, 2, (f, p) => f == 1 && p == 3 * Width + 4 ? 60000 : 100 + p % Width + p / Width);
            // A 3x3 median filter.
            var cosmicRay = new CosmicRayCorrectionPostProcess { KernalSize = 3, FilterType = CosmicRayCorrectionMethod.Median };
            cosmicRay.InputFileToRead = input;

            double[][] frames = files_.RunToEnd(cosmicRay, input, out RegionOfInterest[] regions, out XElement history);

            for (int p = 0; p < Width * Height; p++)
            {
                int x = p % Width, y = p / Width;
                // Only interior pixels are checked; on the ramp the 3x3 median equals the centre
                // value, so the spike at (4,3) must become 107.
                if (x > 0 && x < Width - 1 && y > 0 && y < Height - 1)
                    Assert.Equal(100 + x + y, frames[1][p]);
            }
            Assert.Equal(FullSensor, regions);
            Assert.Equal("CosmicRayCorrection", history.Name.LocalName);
            Assert.Equal("Median", (string)history.Attribute("method"));
            // The history records the filter method and kernel size.
            Assert.Equal("3", (string)history.Attribute("kernelSize"));
        }
    }
}
