/*
 * Combines a stream of frames in groups of FramesCombined non-intermediate frames. Each frame
 * either stays as the running sum of its group or, for AverageFrames, is divided by the number of
 * frames that sum holds. OnPrepareWorkSpace builds a one-frame summing buffer in the pixel format
 * used for CombineFrames and resets both counters, and OnProcess then accumulates into it frame by
 * frame. The counters and buffer persist across OnProcess calls, so a group can span several work
 * items. Changing Method or FramesCombined recomputes the frame flow, and Method also recomputes
 * the output format.
 */
using System;
using System.Collections.Generic;
using MediaCy.IQL.Engine;
using MediaCy.IQL.Operations;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using PixelFormat = TorleTo.DataStorage.PixelDataFormat;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Процессинговая операция комбинации кадров.
    /// </summary>
    internal class FrameCombinationWorker : DataWorker
    {
        /// <summary>
        /// Group size set through FramesCombined; never below 1.
        /// </summary>
        private long accumulation_;

        private FrameCombinationMethod combinationMethod_ = FrameCombinationMethod.AverageFrames;

        private int regionFormatsCount_;
        /// <summary>
        /// Holds the running sum of the current group, one frame per region in the summing pixel
        /// format.
        /// </summary>
        private DataWorkItem summingWorkItem_;
        private PixelFormat summingPixelFormat_;
        
        /// <summary>
        /// Divisor counter for averaging, kept apart from framesSummed_ and advanced the same way
        /// in the second pass.
        /// </summary>
        private int framesToAverage_;
        /// <summary>
        /// Non-intermediate frames added into the current group so far; returns to 0 when it
        /// reaches accumulation_.
        /// </summary>
        private int framesSummed_;

        public FrameCombinationWorker()
            : base("Frame Combination")
        {
        }

        public override DataWorkItem OnProcess(DataWorkItem item, DataWorkItem secondaryItem = null)
        {
            // One flag per frame: true where that frame completed a group.
            var isAdded = new List<bool>(item.Frames);

            // формат сумматора не меняется в течение всего процессинга, он сразу установлен для всей воркспейсной
            // последовательности и изменение состояние не требует плюс суммирование производится во внутреннем цикле 
            // при уже установленном формате, поэтому производится с высокой скоростью без проверок типов и конвертаций 
            item.ChangePixelFormat(summingPixelFormat_);

            // Byte offset of the current frame in item.Data, advanced by the frame stride.
            var rawFrameSize = 0;

            for (var frameIndex = 0; frameIndex < item.Frames; frameIndex++)
            {
                // Детектируем интерфрейм
                var isIntermediate = item.IsIntermediateFrame(frameIndex);

                var scaleDimDataOffset = 0;

                for (var region = 0; region < regionFormatsCount_; region++)
                {
                    // Фрейм последовательности в рабочем потоке
                    var item1 = item.Images[region];

                    // Summing buffer - уже имеет формат для суммирования, 
                    // поэтому он не конвертируется дополнительно данной операцией
                    var item2 = this.summingWorkItem_.Images[region];

                    if (item.Frames > 1)
                    {
                        item1.ActiveFrameRange = frameIndex;
                    }

                    // time to add up
                    if (this.framesSummed_ != 0)
                    {
                        // Adds the running sum into the current region; skipped for the first
                        // frame of a group, so that frame starts from its own data. With
                        // FramesCombined 3, frames a, b, c become a, a+b, a+b+c.
                        this.mcOperations_.AddEx(item2, null, mcConversionMode.mcConversionSaturate, item1);
                    }

                    // The frame, now holding the group sum so far, is copied back into the buffer.
                    // Intermediate frames are excluded, so they see the sum without joining it.
                    // The last frame of a group is also excluded, because the next group starts
                    // with framesSummed_ at 0 and never reads the buffer before overwriting it.
                    if (!isIntermediate && this.framesSummed_ < accumulation_ - 1)
                    {
                        Buffer.BlockCopy(item.Data, rawFrameSize + scaleDimDataOffset, summingWorkItem_.Data, scaleDimDataOffset, summingWorkItem_.RouteFormat.FrameFormat.RegionFormats[region].Size);
                    }

                    scaleDimDataOffset += item.RouteFormat.FrameFormat.RegionFormats[region].Stride;
                }

                rawFrameSize += item.RouteFormat.FrameFormat.Stride;

                // Simple increments.
                if (!isIntermediate)
                {
                    ++this.framesSummed_;
                }

                // With FramesCombined 1, every non-intermediate frame completes its own group and
                // no addition or copy happens.
                if (this.framesSummed_ == accumulation_)
                {
                    this.framesSummed_ = 0;

                    if (isAdded != null)
                    {
                        isAdded.Add(true);
                    }
                }
                else
                {
                    if (isAdded != null)
                    {
                        isAdded.Add(false);
                    }
                }
            }

            // проверим усреднение -- отдельный цикл, так как в цикле внутри числитель может обнуляться.. 
            if (combinationMethod_ == FrameCombinationMethod.AverageFrames)
            {
                item.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

                for (var frameIndex = 0; frameIndex < item.Frames; frameIndex++)
                {
                    // Resetting at the top rather than after the increment lets the last frame of
                    // a group be divided by the full count. With FramesCombined 3, the sums are
                    // divided by 1, 2 and 3, and the next frame starts again at 1.
                    if (this.framesToAverage_ == accumulation_)
                    {
                        this.framesToAverage_ = 0;
                    }

                    for (var region = 0; region < regionFormatsCount_; region++)
                    {
                        var item1 = item.Images[region];

                        if (item.Frames > 1)
                        {
                            item1.ActiveFrameRange = frameIndex;
                        }

                        // An intermediate frame holds the group sum plus itself, so dividing by
                        // framesToAverage_ + 1 without advancing the counter gives its own mean.
                        this.mcOperations_.DivEx(this.framesToAverage_ + 1, null, mcConversionMode.mcConversionSaturate, item1);
                    }

                    var isIntermediate = item.IsIntermediateFrame(frameIndex);

                    if (!isIntermediate)
                    {
                        ++this.framesToAverage_;
                    }
                }
            }

            // The collected completion flags drive how the item's intermediate frames are
            // re-marked through IntermediateFramePredicates.NormalIsAdHoc.
            item.ReinterpretIntermediateFrames(IntermediateFramePredicates.NormalIsAdHoc(isAdded));

            return item;
        }

        internal override void OnTearDownWorkspace()
        {
            summingWorkItem_.Dispose();
        }

        internal override void OnPrepareWorkSpace()
        {
            this.regionFormatsCount_ = this.OutputFormat.FrameFormat.RegionFormats.Count;
            // The sum format always comes from CombineFrames, so summing runs in the same format
            // for both methods and only averaging converts back to the output pixel format.
            this.summingPixelFormat_ = FrameCombinationDataProcess.GetOutputFrameFormat(FrameCombinationMethod.CombineFrames, FramesCombined, this.InputFormat.FrameFormat).PixelFormat;
            this.summingWorkItem_ = DataWorkItem.Create(1, OutputFormat.With(pixelFormat: this.summingPixelFormat_));
            // Both counters restart, so a new workspace never continues a group left over from a
            // previous one.
            this.framesToAverage_ = 0;
            this.framesSummed_ = 0;
        }

        /// <summary>
        /// Gets or sets the number of frames combined.
        /// </summary>
        public long FramesCombined
        {
            get { return accumulation_; }
            set
            {
                // A group size below 1 would make the completion test framesSummed_ ==
                // accumulation_ unreachable, since the counter is incremented before it is
                // compared.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("AccumlateAverageWorker::Accumulation - is incorrect");
                }

                if (accumulation_ == value)
                {
                    return;
                }

                accumulation_ = value;
                UpdateFrameFlow();
            }
        }

        /// <summary>
        /// Gets or sets the FrameCombinationMethod.
        /// </summary>
        public FrameCombinationMethod Method
        {
            get { return combinationMethod_; }
            set
            {
                // Rejects values cast from integers that name no member of the enum.
                if (!Enum.IsDefined(typeof(FrameCombinationMethod), value))
                {
                    throw new ArgumentOutOfRangeException("AccumlateAverageWorker::FrameCombinationMethod - is incorrect");
                }

                if (combinationMethod_ == value)
                {
                    return;
                }
                combinationMethod_ = value;
                UpdateFrameFlow();
                UpdateOutputFormat();
            }
        }

        private void UpdateFrameFlow()
        {
            FrameFlow = FrameCombinationDataProcess.GetFrameFlow(Method, FramesCombined);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            return format
                .With(FrameCombinationDataProcess.GetOutputSensorFormat(Method, FramesCombined, format.SensorFormat),
                   frameFormat: FrameCombinationDataProcess.GetOutputFrameFormat(Method, FramesCombined, format.FrameFormat));
        }
    }
}
