/*
 * Tests the data-process model from formula text through validation, compiled steps, output
 * formats and frame flows. One 8 x 8 sensor with two regions and a 2-byte frame format are shared
 * by every test. Validate fills a DataProcessValidator's inputs in its initializer, seals it and
 * hands it to a FormulaValidator. Other tests compile formulas with FormulaParser and read the
 * output they imply, or drive the workers directly. Numbered and Orient build a six-pixel work
 * item and run one OrientationWorker over it, workspace first.
 */
using System.Linq;
using System.Reflection;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Utilities;
using TorleTo.SupportServices.Validation;
using Xunit;

namespace TorleTo.DataProcessing.Tests
{
    /// <summary>
    /// The data-process model: formulas compiled into steps, the formats and frame flows the
    /// steps imply, and their validation.
    /// </summary>
    public class DataProcessModelTests
    {
        // Two regions on an 8 x 8 sensor, the second binned 2 x 1: 8x4 and 4x4 data pixels of
        // 2 bytes (96 bytes), then a 16-byte trailer.
        private static readonly RegionOfInterestCollection regions_ = new RegionOfInterestCollection(new[]
        {
            new RegionOfInterest(0, 8, 1, 0, 4, 1),
            new RegionOfInterest(0, 8, 2, 4, 4, 1),
        });
        /// <summary>
        /// 112 is the frame stride: the 96 data bytes plus the 16-byte trailer, which the output
        /// test later finds kept as Stride minus Size.
        /// </summary>
        private static readonly FrameDataFormat frame_ = new FrameDataFormat(PixelDataFormat.UInt16, regions_, 112);
        private static readonly SensorDataFormat sensor_ = new SensorDataFormat(8, 8, ImageOrientation.Normal, regions_);

        /// <summary>
        /// Returns null when the formula passes; otherwise a syntax failure or a data-process
        /// failure, each listing errors with 1-based line numbers. A null frame count leaves the
        /// count unset, and useInputConstraints switches the checks against the input format on or
        /// off.
        /// </summary>
        private static StringFormulaValidationFailure Validate(string formula, bool useInputConstraints, long? inputFrameCount = null)
        {
            var validator = new DataProcessValidator { InputFrameFormat = frame_, InputSensorFormat = sensor_, InputFrameCount = inputFrameCount };
            validator.Seal();
            return new FormulaValidator(validator).Validate(formula, false, useInputConstraints);
        }

        [Fact]
        public void F1_AGoodFormulaIsNullAndABadOneGivesItsSyntaxOrStepErrorWithItsLine()
        {
            Assert.Null(Validate("a = input + 1\noutput = log(a)", true));

            var syntax = Validate("a = input + 1\noutput = foo(a)", true);
            Assert.Null(syntax.DataProcessFailure);
            var error = Assert.Single(syntax.SyntaxFailure.Errors);
            Assert.Equal(StringFormulaSyntaxError.BadFunctionCall, error.Error);
            Assert.Equal(2, error.LineNumber);

            // The crop is 10 pixels wide, the regions 8 and 4; the blank line still counts.
            const string crop = "a = input + 1\n\noutput = a[0,10,0,2]";
            var failure = Validate(crop, true);
            Assert.Null(failure.SyntaxFailure);
            // False means the failure holds an error and not warnings alone.
            Assert.False(failure.DataProcessWarningsOnly);
            var step = Assert.Single(failure.DataProcessFailure.Errors);
            Assert.Equal(3, step.LineNumber);
            Assert.Equal(new[] { DataProcessError.InputFrameRegionOutOfBounds }, step.Errors);
            // Without input constraints the same crop passes, since its only error is the region
            // bound.
            Assert.Null(Validate(crop, false));

            // softwarebin takes its constants in pairs, a variable holding a value among them; one
            // alone is too few.
            Assert.Null(Validate("b = 2\noutput = softwarebin(input, b, 1)", true));
            Assert.Equal(StringFormulaSyntaxError.InvalidParameterCount, Assert.Single(Validate("output = softwarebin(input, 2)", true).SyntaxFailure.Errors).Error);
        }

        [Fact]
        public void AQuotedFilePathKeepsItsCaseAndTheRestIsReadLowerCase()
        {
            using (var files = new FrameFileMaker())
            {
                // Mixed-case folder and file names show whether the quoted path keeps its case
                // while Output and INPUT are read in lower case.
                string operand = System.IO.Path.Combine(files.Folder, "Mixed", "Operand.spe");
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(operand));
                // The file must exist when validated, so it is written in the shared 8 x 8 layout,
                // one frame, each pixel its own index.
                FrameFileMaker.Write(operand, 8, 8, regions_.ToArray(), 1, (f, p) => p);
                Assert.Null(Validate("Output = INPUT - \"" + operand + "\"", true));
            }
        }

        [Fact]
        public void CompiledFormulaHoldsItsStepsInOrderAndTheRunnerReachesTheFormatTheyImply()
        {
            // Promotion to 32 bits, a crop, then a reduction to one value per region.
            var formula = new FormulaParser().CompileToFormula("a = as32bit(input)\nb = a[1,2,1,3]\noutput = reduce(b, maximum)");

            Assert.Equal(new[] { "Data Promotion", "Crop Process", "Reduction" }, formula.Select(p => p.Name));
            Assert.Equal(FrameFlow.Normal, formula.FrameFlow);
            var output = formula.GetOutputInfo(frame_, sensor_);
            Assert.Equal(PixelDataFormat.UInt32, output.Item1.PixelFormat);
            Assert.All(output.Item1.RegionFormats, r => Assert.Equal((1, 1), (r.Width, r.Height)));
            // The 16-byte trailer survives every step.
            Assert.Equal(16, output.Item1.Stride - output.Item1.Size);
            // The crop [1,2,1,3] starts 1 data pixel in and spans 2 across and 3 down; reduction
            // then leaves one pixel whose binning covers the crop. Region 1 gives x 1, width 2, y
            // 1, height 3. Region 2 is binned 2 along x, so 1 and 2 data pixels become 2 and 4
            // sensor pixels at y 4 + 1 = 5.
            Assert.Equal(new[] { new RegionOfInterest(1, 2, 2, 1, 3, 3), new RegionOfInterest(2, 4, 4, 5, 3, 3) }, output.Item2.Regions);

            var runner = new DataProcessWorker { Value = formula };
            // The runner gets its formula first and its input format second, and then reports the
            // same output as GetOutputInfo.
            runner.InputFormat = new RouteDataFormat(frame_, FrameFlow.Normal, sensor_);
            Assert.Equal(new RouteDataFormat(output.Item1, FrameFlow.Normal, output.Item2), runner.OutputFormat);
        }

        [Fact]
        public void FrameCombinationFlowCarriesIntoLaterStepsAndTheFrameCountCheck()
        {
            // each combined frame takes 3 input frames; the one before it needs 3 more
            const string formula = "a = combineframes(input, sum, 3)\noutput = a{t-1}";

            var compiled = new FormulaParser().CompileToFormula(formula);

            Assert.Equal(new FrameFlow(3, 3, 3), compiled.FrameFlow);
            // Summing 16-bit frames yields 32-bit pixels.
            Assert.Equal(PixelDataFormat.UInt32, compiled.GetOutputInfo(frame_, sensor_).Item1.PixelFormat);
            Assert.Null(Validate(formula, true, 6));
            var step = Assert.Single(Validate(formula, true, 5).DataProcessFailure.Errors);
            Assert.Equal(2, step.LineNumber);
            Assert.Equal(new[] { DataProcessError.InputFrameCountTooSmall }, step.Errors);
        }

        [Fact]
        public void ReducedOperandIsAppliedToTheOtherOperandsLayout()
        {
            // The reduced a is 1 x 1 per region, yet the difference keeps the input's region
            // sizes.
            var output = new FormulaParser().CompileToFormula("a = reduce(input, maximum)\noutput = a - input").GetOutputInfo(frame_, sensor_);

            Assert.Equal(frame_.RegionFormats.Select(r => (r.Width, r.Height)), output.Item1.RegionFormats.Select(r => (r.Width, r.Height)));
            // The subtraction yields Float32.
            Assert.Equal(PixelDataFormat.Float32, output.Item1.PixelFormat);
        }

        /// <summary>
        /// For each orientation of the input and each orientation applied after it, the pixels,
        /// the sensor regions and the orientation recorded are those of the one orientation the
        /// output file composes from the two; the coordinate converter moves the region alike.
        /// </summary>
        [Fact]
        public void TwoOrientationsInARowAreTheOneTheOutputFileComposes()
        {
            // 1 2 3 / 4 5 6 in a 3 x 2 region at (1, 2) of a 5 x 4 sensor
            var rois = new RegionOfInterestCollection(new[] { new RegionOfInterest(1, 3, 1, 2, 2, 1) });
            var input = new RouteDataFormat(new FrameDataFormat(PixelDataFormat.UInt16, rois), FrameFlow.Normal, new SensorDataFormat(5, 4, ImageOrientation.Normal, rois));
            // The input file's orientation has no public setter, so reflection sets it to each
            // orientation in turn.
            var fromInputFile = typeof(OutputFilePostProcess).GetProperty("OrientationFromInputFile", BindingFlags.Instance | BindingFlags.NonPublic);
            // 64 pairs cover all 8 x 8 combinations: pair / 8 is the first orientation, pair % 8
            // the second.
            for (int pair = 0; pair < 64; pair++)
            {
                var first = (ImageOrientation)(pair / 8);
                var then = (ImageOrientation)(pair % 8);
                var outputFile = new OutputFilePostProcess { OrientationAppliedFromPostProcess = then };
                fromInputFile.SetValue(outputFile, first);
                var composed = outputFile.ResultantOrientaion();
                using var inTwo = Numbered(input);
                using var inOne = Numbered(input);

                Orient(inTwo, first);
                // The region after the first orientation is kept as the converter's input for the
                // last check.
                var between = inTwo.RouteFormat.SensorFormat.Regions.Single();
                Orient(inTwo, then);
                Orient(inOne, composed);

                // Only the first 12 bytes are compared, the six 2-byte pixels of the 3 x 2 region.
                Assert.Equal(inOne.Data.Take(12), inTwo.Data.Take(12));
                Assert.Equal(inOne.RouteFormat, inTwo.RouteFormat);
                Assert.Equal(composed, inTwo.RouteFormat.SensorFormat.Orientation);
                Assert.Equal(inTwo.RouteFormat.SensorFormat.Regions.Single(), new ImageCoordinateConverter(first, 5, 4, composed).ConvertToRegion(between));
            }
        }

        private static DataWorkItem Numbered(RouteDataFormat format)
        {
            // A created item may reuse a recycled buffer, so every byte is written.
            var item = DataWorkItem.Create(1, format);
            // Clearing first makes the second byte of each pixel 0, so only the first byte carries
            // the numbers 1 to 6.
            System.Array.Clear(item.Data);
            for (int p = 0; p < 6; p++)
            {
                item.Data[2 * p] = (byte)(p + 1);
            }
            return item;
        }

        private static void Orient(DataWorkItem item, ImageOrientation orientation)
        {
            var worker = new OrientationWorker { InputFormat = item.RouteFormat, OrientationApplied = orientation };
            // The workspace is prepared for the input format before Process runs.
            worker.OnPrepareWorkSpace();
            worker.Process(item);
        }
    }
}
