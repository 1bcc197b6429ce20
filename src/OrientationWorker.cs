/*
 * Applies a chosen orientation correction in place to every region of every frame in a work item.
 * Setting OrientationApplied to a new value refreshes the frame flow and the output format.
 * OnPrepareWorkSpace sizes a scratch buffer to suit the current orientation and the input format.
 * OnProcess then walks the frames by stride and the regions in order, hands each region to the
 * routine for that orientation, and relabels the item with the output format. The scratch buffer
 * has to be prepared for the current orientation before processing, because the flip and rotate
 * routines are given it as temporary storage.
 */
using System;
using System.Linq;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    partial class OrientationWorker : DataWorker
    {
        /// <summary>
        /// Written only through the OrientationApplied setter; read when the workspace is prepared
        /// and when each item is processed.
        /// </summary>
        ImageOrientation orientationApplied_;
        byte[] scratchBuffer_;

        public ImageOrientation OrientationApplied
        {
            get { return orientationApplied_; }
            set
            {
                // An unchanged value returns early, so the frame flow and output format are
                // recomputed only on a real change.
                if (orientationApplied_ == value)
                    return;

                orientationApplied_ = value;
                UpdateFrameFlow();
                UpdateOutputFormat();
            }
        }

        public OrientationWorker() : base("Orientation Correction")
        {
        }

        internal override void OnPrepareWorkSpace()
        {
            var frameFormat = InputFormat.FrameFormat;
            var regions = frameFormat.RegionFormats;
            var oldScratchBufferLength = scratchBuffer_ != null ? scratchBuffer_.Length : 0;

            // Original and FlipH get no buffer (length 0, stored as null). Any value with the
            // Rotate bit set gets room for the largest whole region. FlipV and FlipHV get one row
            // of the widest region in bytes. For example, widths 640 and 320 with 2-byte pixels
            // give 640 * 2 = 1280 bytes.
            var newScratchBufferLength = orientationApplied_ == ImageOrientation.Original || orientationApplied_ == ImageOrientation.FlipH
                ? 0
                : ((orientationApplied_ & ImageOrientation.Rotate) != 0
                    ? regions.Max(r => r.Size)
                    : regions.Max(r => r.Width) * PixelDataFormatInfo.Get(frameFormat.PixelFormat).Size);
            // The buffer is reallocated only when the needed length changes, so an equal length
            // keeps the existing array.
            if (oldScratchBufferLength != newScratchBufferLength)
                scratchBuffer_ = newScratchBufferLength != 0 ? new byte[newScratchBufferLength] : null;
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            return OnOrientationCorrection(workItem);
        }

        void UpdateFrameFlow()
        {
            this.FrameFlow = OrientationCorrectionDataProcess.GetFrameFlow(OrientationApplied);

        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            var outputFormat = OrientationCorrectionDataProcess.GetOutputFrameFormat(OrientationApplied, format.FrameFormat);
            var outputSensorFormat = OrientationCorrectionDataProcess.GetOutputSensorFormat(OrientationApplied, format.SensorFormat);

            return format.With(sensorFormat: outputSensorFormat, frameFormat: outputFormat);
        }

        DataWorkItem OnOrientationCorrection(DataWorkItem item)
        {
            // Original leaves the data untouched and skips the relabelling at the end, because the
            // format does not change.
            if (orientationApplied_ == ImageOrientation.Original)
                return item;

            var frames = item.Frames;
            var frameFormat = item.RouteFormat.FrameFormat;
            var stride = frameFormat.Stride;
            var regions = frameFormat.RegionFormats;
            var regionsCount = regions.Count;

            for (var f = 0; f < frames; ++f)
            {
                // Frames sit one stride apart, and regions are packed back to back inside a frame.
                // With stride 1000 and region sizes 600 and 400, frame 1 region 1 starts at 1000 +
                // 600 = 1600.
                var frameOffset = f * stride;
                var regionOffset = 0;
                for (var r = 0; r < regionsCount; ++r)
                {
                    var offset = frameOffset + regionOffset;
                    var rf = regions[r];
                    switch (orientationApplied_)
                    {
                        case ImageOrientation.FlipH:
                            FlipH(item.Data, offset, rf);
                            break;
                        case ImageOrientation.FlipV:
                            FlipV(item.Data, offset, scratchBuffer_, rf);
                            break;
                        case ImageOrientation.FlipHV:
                            FlipHV(item.Data, offset, scratchBuffer_, rf);
                            break;
                        case ImageOrientation.Rotate:
                            Rotate(item.Data, offset, scratchBuffer_, rf);
                            break;
                        case ImageOrientation.RotateFlipH:
                            RotateFlipH(item.Data, offset, scratchBuffer_, rf);
                            break;
                        case ImageOrientation.RotateFlipV:
                            RotateFlipV(item.Data, offset, scratchBuffer_, rf);
                            break;
                        case ImageOrientation.RotateFlipHV:
                            RotateFlipHV(item.Data, offset, scratchBuffer_, rf);
                            break;
                        default:
                            // Any orientation value not listed here stops processing with
                            // NotSupportedException.
                            throw new NotSupportedException();
                    }
                    regionOffset += rf.Size;
                }
            }

            // Relabelling happens once, after every region of every frame has been rewritten, so
            // the data matches OutputFormat, including any changed dimensions.
            item.ReinterpretRouteFormat(OutputFormat);
            return item;
        }

        /// <summary>
        /// Swaps row i with row height-1-i through the scratch buffer, one row at a time. The row
        /// length is Size / height, so scratch must hold at least one row. With height 5,
        /// halfHeight is 2: rows 0↔4 and 1↔3 swap and the middle row stays put. Only Byte, UShort
        /// and Float pixels are accepted.
        /// </summary>
        static void FlipV(byte[] data, int dataOffset, byte[] scratch, RegionDataFormat regionFormat)
        {
            var height = regionFormat.Height;
            var scanLength = regionFormat.Size / height;
            var halfHeight = height / 2;
            switch (regionFormat.PixelFormat)
            {
                case PixelDataFormat.Byte:
                case PixelDataFormat.UShort:
                case PixelDataFormat.Float:
                    for (var i = 0; i < halfHeight; ++i)
                    {
                        var offsetFrom = dataOffset + scanLength * i;
                        var offsetTo = dataOffset + scanLength * (height - 1 - i);
                        Buffer.BlockCopy(data, offsetFrom, scratch, 0, scanLength);
                        Buffer.BlockCopy(data, offsetTo, data, offsetFrom, scanLength);
                        Buffer.BlockCopy(scratch, 0, data, offsetTo, scanLength);
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
