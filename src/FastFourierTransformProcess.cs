/*
 * Runs a fast Fourier transform, forward or inverse, over every region of every frame of a work
 * item through the McFFT operator. Regions one pixel wide or tall take a 1-D array path, and all
 * other regions take a two-channel image path. A forward pass writes one polar output channel into
 * the work item and packs the other channel of all frames into supplementalBuffer_. That buffer is
 * then attached as a ForwardFastFourierTransformSupplement labelled with the channel it holds. An
 * inverse pass reads that supplement back and recombines it with the work item's data.
 * OnPrepareWorkSpace must run before processing, because the image copy helpers share the
 * scratchBuffer_ it allocates.
 */
using System;
using System.Runtime.InteropServices;
using MediaCy.IQL.Engine;
using MediaCy.IQL.Filters;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Output selects the mode that OnProcess reads: InverseOnly, InPhase or Outofphase. Any other
    /// value makes OnProcess throw at the first region, before that region is transformed.
    /// </summary>
    internal class FastFourierTransformProcess : DataWorker
    {
        /// <summary>
        /// The float size
        /// </summary>
        private const int floatSize_ = 4;

        /// <summary>
        /// The _mc Fourier transform
        /// </summary>
        private IMcFFT mcFourierTransform_;

        /// <summary>
        /// The _scratch
        /// </summary>
        private byte[] scratchBuffer_;

        /// <summary>
        /// The _supplemental
        /// </summary>
        private byte[] supplementalBuffer_;

        /// <summary>
        /// Gets the output.
        /// </summary>
        /// <value>
        /// The output.
        /// </value>
        public FastFourierTransformOutput Output { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FastFourierTransformProcess" /> class.
        /// </summary>
        public FastFourierTransformProcess()
            : base("Fast Fourier Transform")
        {
        }

        /// <summary>
        /// Called when [tear down workspace].
        /// </summary>
        internal override void OnTearDownWorkspace()
        {
            // Drops the shared scratch buffer, which BuildMcImage, McImageToWorkItem and
            // ToSupplement all copy through, so OnPrepareWorkSpace has to run again before they
            // are used.
            scratchBuffer_ = null;
        }

        /// <summary>
        /// Called when [prepare work space].
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            // Sizes the scratch buffer from the largest output region, doubled because the helpers
            // hold two interleaved float channels of one region in it; for example, regions of 400
            // and 1024 bytes give a 2048-byte buffer.
            int largestSize = 0;
            foreach (var region in OutputFormat.FrameFormat.RegionFormats)
            {
                if (region.Size > largestSize)
                    largestSize = region.Size;
            }
            scratchBuffer_ = new byte[2*largestSize];
        }

        /// <summary>
        /// Creates the array for1 d FFT.
        /// </summary>
        /// <param name="workItem">The work item.</param>
        /// <param name="frame">The frame.</param>
        /// <param name="region">The region.</param>
        /// <param name="regionOffset">The region offset.</param>
        /// <param name="useSupplement">if set to <c>true</c> [use supplement].</param>
        /// <param name="supplementOffset">Where the region of this frame starts in the forward supplement.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">
        /// Inverse FFT not possible with out Forward FFT!
        /// </exception>
        private float[,] CreateArrayFor1DFFT(DataWorkItem workItem, int frame, int region, int regionOffset, bool useSupplement = false, int supplementOffset = 0)
        {
            // One row per channel with one element per pixel of the region, sized from the route
            // format of the item passed in; for example, a 1×256 region gives a 2×256 array.
            var array =
                new float[2,
                    workItem.RouteFormat.FrameFormat.RegionFormats[region].Width *
                    workItem.RouteFormat.FrameFormat.RegionFormats[region].Height];


            // offset is the row that receives the item's own pixels and channel is the row filled
            // from the supplement; by default the pixels go to row 0 and the supplement to row 1.
            int offset = 0;
            int channel = 1;

            if (useSupplement)
            {
                //InverseFFT
                var forwardFFTSupplement = workItem.TryGetSupplement<ForwardFastFourierTransformSupplement>();
                if (forwardFFTSupplement == null)
                    throw new InvalidOperationException("Inverse FFT not possible with out Forward FFT!");

                // The supplement's label names the channel it stores, so an InPhase supplement
                // belongs in row 0 and the item's data, the other channel, moves to row 1, keeping
                // the order the forward pass produced.
                if (forwardFFTSupplement.Output == FastFourierTransformOutput.InPhase)
                {
                    offset = 1;
                    channel = 0;
                }

                // Reads Width×Height floats starting at supplementOffset, so the caller has to
                // pass where this frame's region begins in the packed supplement.
                for (int i = 0; i < array.GetLength(1); i++)
                {
                    // The supplement holds the regions of every frame packed one after another.
                    array[channel, i] = BitConverter.ToSingle(forwardFFTSupplement.Data, supplementOffset + (i * floatSize_));
                }
            }

            // fo is the byte offset of the region in the source data: the frame's start, frame ×
            // frame Stride, plus the region's offset inside that frame.
            int fo = frame * workItem.RouteFormat.FrameFormat.Stride + regionOffset;
            // Converts each pixel to float by its stored type, stepping 2 bytes for UInt16 and 4
            // for UInt32 and Float; for any other pixel format the data row stays at zero.
            switch (workItem.RouteFormat.FrameFormat.PixelFormat)
            {
                case PixelDataFormat.UInt16:
                    for (int i = 0; i < array.GetLength(1); i++)
                    {
                        array[offset, i] = BitConverter.ToUInt16(workItem.Data, fo + (i * 2));
                    }
                    break;
                case PixelDataFormat.UInt32:
                    for (int i = 0; i < array.GetLength(1); i++)
                    {
                        array[offset, i] = BitConverter.ToUInt32(workItem.Data, fo + (i * floatSize_));
                    }
                    break;
                case PixelDataFormat.Float:
                    for (int i = 0; i < array.GetLength(1); i++)
                    {
                        array[offset, i] = BitConverter.ToSingle(workItem.Data, fo + (i * floatSize_));
                    }
                    break;
            }
            return array;
        }

        /// <summary>
        /// Processes the specified item.
        /// </summary>
        /// <param name="workItem">The item.</param>
        /// <param name="secondaryItem">The secondary item.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">
        /// Inverse FFT not possible with out Forward FFT!
        /// or
        /// Unsupported Output Mode!
        /// </exception>
        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // A new McFFT operator is created on each call and kept in the field for the rest of
            // that call.
            mcFourierTransform_ = (IMcFFT)RouterEngine.CreateOperator("McFFT");
            // Done before the copy so that copyWorkItem, the source of every transform below,
            // already carries the output pixel format.
            workItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

            int workItemOffset = 0;
            // copyWorkItem keeps the input layout and data as the source for reading, because
            // workItem is reinterpreted to the output format next and then overwritten region by
            // region.
            DataWorkItem copyWorkItem = DataWorkItem.Copy(workItem, true);
            workItem.ReinterpretRouteFormat(OutputFormat);

            // A fresh supplemental buffer is allocated for every call, so supplements of earlier
            // calls are never mixed in.
            InitializeSupplement(workItem);

            //Supplementary read index
            int supplementaryOffset = 0;
            //Supplementary write index
            int supplementary1DOffset = 0;
            // workItemOffset marks the start of the current frame in the output data and moves on
            // by the output frame Stride at the end of each frame.
            for (int frame = 0; frame < workItem.Frames; frame++)
            {
                //Find the separable channels
                int channels = workItem.RouteFormat.FrameFormat.RegionFormats.Count;
                int regionOffset = 0;
                for (int roi = 0; roi < channels; roi++)
                {
                    // Regions one pixel wide or high, for example a 1×512 spectrum, go through the
                    // 1-D FFT calls; all others are transformed as two-channel images.
                    bool workWith1D =
                        workItem.RouteFormat.FrameFormat.RegionFormats[roi].Width == 1 ||
                        workItem.RouteFormat.FrameFormat.RegionFormats[roi].Height == 1 ? true : false;

                    // The source image comes from the copy and is pointed at the current frame
                    // before any transform reads it.
                    var mcImage = copyWorkItem.Images[roi];
                    mcImage.ActiveFrameRange = frame;

                    McImage results = null;
                    // offset is the polar channel kept in the work item and supplementaryChannel
                    // is the one stored in the supplement; the InPhase and Outofphase cases set
                    // both.
                    int offset = 0;
                    int supplementaryChannel = 1;
                    switch (Output)
                    {
                        case FastFourierTransformOutput.InverseOnly:
                            if (!workWith1D)
                            {
                                // Rebuilds a two-channel polar image from the copy's data for this
                                // region and the matching part of the supplement, then inverts it
                                // into the work item's image for the same frame.
                                var supplement = FromSupplement(copyWorkItem, workItemOffset + regionOffset,
                                    supplementaryOffset, roi);
                                workItem.Images[roi].ActiveFrameRange = frame;
                                results = mcFourierTransform_.Inverse(supplement, workItem.Images[roi]);
                                // The temporary image built by FromSupplement lives only for this
                                // inverse, so it is closed and its COM reference released here.
                                supplement.Close();
                                if (Marshal.IsComObject(supplement)) Marshal.FinalReleaseComObject(supplement);
                            }
                            else
                            {
                                // Fills one row from the copy and the other from the supplement;
                                // after Inverse1D, only row 0 of the result is written back, as
                                // 4-byte floats at this region's place in the output frame.
                                var array3D = CreateArrayFor1DFFT(copyWorkItem, frame, roi, regionOffset, true, supplementaryOffset);
                                object result = null;
                                mcFourierTransform_.Inverse1D(array3D, ref result, mcFFTForwardOutput.mcfoPolar);
                                var resultsArray = (float[,])result;
                                for (int i = 0; i < resultsArray.GetLength(1); i++)
                                {
                                    Buffer.BlockCopy(BitConverter.GetBytes(resultsArray[0, i]), 0, workItem.Data, (i * 4) + workItemOffset + regionOffset, floatSize_);
                                }
                            }
                            break;
                        // InPhase keeps channel 0 in the work item and stores channel 1 in the
                        // supplement; Outofphase below swaps the two.
                        case FastFourierTransformOutput.InPhase:
                            offset = 0;
                            supplementaryChannel = 1;
                            break;

                        case FastFourierTransformOutput.Outofphase:
                            offset = 1;
                            supplementaryChannel = 0;
                            break;

                        default:
                            throw new InvalidOperationException("Unsupported Output Mode!");
                    }

                    if (Output != FastFourierTransformOutput.InverseOnly)
                    {
                        if (!workWith1D)
                        {
                            // The polar forward transform yields a two-channel image. ToSupplement
                            // saves the stored channel and McImageToWorkItem copies the kept one.
                            // Each helper refills scratchBuffer_ from the image first, so their
                            // order does not matter.
                            results = mcFourierTransform_.Forward(mcFFTForwardOutput.mcfoPolar,
                                mcImageCreateFlags.mcicfDefault, mcImage);
                            ToSupplement(results, roi, supplementaryChannel, supplementary1DOffset);
                            // The supplement write index moves on by one output region Size after
                            // each 2-D region.
                            supplementary1DOffset += OutputFormat.FrameFormat.RegionFormats[roi].Size;
                            McImageToWorkItem(results, workItem, workItemOffset + regionOffset,
                                OutputFormat.FrameFormat.RegionFormats[roi].Size, offset);
                            results.Close();
                            if (Marshal.IsComObject(results)) Marshal.FinalReleaseComObject(results);
                        }
                        else
                        {
                            var array3D = CreateArrayFor1DFFT(copyWorkItem, frame, roi, regionOffset);
                            object result = null;
                            mcFourierTransform_.Forward1D(array3D, ref result, mcFFTForwardOutput.mcfoPolar);
                            var resultsArray = (float[,])result;
                            for (int i = 0; i < resultsArray.GetLength(1); i++)
                            {
                                // Each element goes out as 4 bytes: the kept row goes into the
                                // work item and the other row into the supplement, whose write
                                // index advances 4 bytes per element.
                                Buffer.BlockCopy(BitConverter.GetBytes(resultsArray[offset, i]), 0, workItem.Data, (i * 4) + workItemOffset + regionOffset, floatSize_);
                                Buffer.BlockCopy(BitConverter.GetBytes(resultsArray[supplementaryChannel, i]), 0, supplementalBuffer_, supplementary1DOffset, floatSize_);
                                supplementary1DOffset += floatSize_;
                            }
                        }
                    }
                    // regionOffset steps by the output region Stride, passing over any per-region
                    // metadata. supplementaryOffset steps by region Size, because the supplement
                    // holds pixel data only, packed frame after frame.
                    regionOffset += workItem.RouteFormat.FrameFormat.RegionFormats[roi].Stride;
                    supplementaryOffset += OutputFormat.FrameFormat.RegionFormats[roi].Size;
                }
                // Frame-level metadata sits after the frame's pixel data and is copied unchanged
                // from the input layout to the output layout; for example, with Stride 1040 and
                // Size 1024, frame 2's metadata starts at 3104.
                int metaDataSize = copyWorkItem.RouteFormat.FrameFormat.MetadataFormat.Size;
                if (metaDataSize > 0)
                {
                    int wiFO = (copyWorkItem.RouteFormat.FrameFormat.Stride * frame) + copyWorkItem.RouteFormat.FrameFormat.Size;
                    int pFO = (workItem.RouteFormat.FrameFormat.Stride * frame) + workItem.RouteFormat.FrameFormat.Size;
                    Buffer.BlockCopy(copyWorkItem.Data, wiFO, workItem.Data, pFO, metaDataSize);
                }
                workItemOffset += workItem.RouteFormat.FrameFormat.Stride;
            }
            if (Output != FastFourierTransformOutput.InverseOnly)
            { 
                // The supplement is labelled with the channel it actually holds, the opposite of
                // Output: an InPhase forward pass attaches an Outofphase supplement, and
                // FromSupplement and CreateArrayFor1DFFT read that label to choose the channel
                // order.
                AddSupplement(workItem, Output == FastFourierTransformOutput.InPhase ? FastFourierTransformOutput.Outofphase: FastFourierTransformOutput.InPhase);
            }
            // The copy is disposed only after every frame has been read from it.
            copyWorkItem.Dispose();

            return workItem;
        }

        /// <summary>
        /// Froms the supplement.
        /// </summary>
        /// <param name="workItem">The work item.</param>
        /// <param name="workItemOffset">The work item offset.</param>
        /// <param name="supplementOffset">The supplement offset.</param>
        /// <param name="regionIndex">Index of the region.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException"> Inverse FFT not possible with out Forward FFT!</exception>
        private McImage FromSupplement(DataWorkItem workItem, int workItemOffset, int supplementOffset, int regionIndex)
        {
            var forwardFFTSupplement = workItem.TryGetSupplement<ForwardFastFourierTransformSupplement>();
            if (forwardFFTSupplement == null)
                throw new InvalidOperationException("Inverse FFT not possible with out Forward FFT!");

            // The supplement's label sets the channel order of the built image: an Outofphase
            // supplement puts the item's data first, and an InPhase one puts the supplement first,
            // so in-phase values land in the first channel in both cases.
            if (forwardFFTSupplement.Output == FastFourierTransformOutput.Outofphase)
            {
                return BuildMcImage(workItem.Data, forwardFFTSupplement.Data,
                    workItemOffset, supplementOffset,
                    workItem.RouteFormat.FrameFormat.RegionFormats[regionIndex].Height,
                    workItem.RouteFormat.FrameFormat.RegionFormats[regionIndex].Width);
            }
            return BuildMcImage(forwardFFTSupplement.Data, workItem.Data,
                supplementOffset, workItemOffset,
                workItem.RouteFormat.FrameFormat.RegionFormats[regionIndex].Height,
                workItem.RouteFormat.FrameFormat.RegionFormats[regionIndex].Width);
        }

        /// <summary>
        /// Builds the mc image.
        /// </summary>
        /// <param name="channel1">The channel1.</param>
        /// <param name="channel2">The channel2.</param>
        /// <param name="offset1">The offset1.</param>
        /// <param name="offset2">The offset2.</param>
        /// <param name="height">The height.</param>
        /// <param name="width">The width.</param>
        /// <returns></returns>
        private McImage BuildMcImage(byte[] channel1, byte[] channel2, int offset1, int offset2, int height, int width)
        {
            // Describes a two-channel, 32-bit floating point image; the image is created with the
            // region's width and height and one frame.
            var imageType = new McImageTypeClass();
            imageType.Initialize(mcOrganization.mcOrgSeparateChannels, mcPixelDataType.mcPDTFloatingPoint,
                mcInterpretation.mcInterpNormal, mcBitsPerChannel.mcBPC32, 2);
            McImage image = RouterEngine.Images.Add(String.Empty, width, height, 1, imageType,
                mcImageCreateFlags.mcicfDefault);

            var access = (McRegionAccess)image.CreateRegionAccess();
            IntPtr ptrLine = access.GetLinePointer(0);
            int matrixSize = height*width;
            int offset = 0;
            // Interleaves the two sources float by float into scratchBuffer_; for a 2×1 region the
            // order is channel1[0], channel2[0], channel1[1], channel2[1], 16 bytes in all.
            for (int i = 0; i < matrixSize; i++)
            {
                Buffer.BlockCopy(channel1, offset1+(i*floatSize_), scratchBuffer_, offset, floatSize_);
                offset += 4;
                Buffer.BlockCopy(channel2, offset2+(i*floatSize_), scratchBuffer_, offset, floatSize_);
                offset += 4;
            }
            // Copies the interleaved matrixSize × 8 bytes in one block to memory starting at the
            // first line pointer, so scratchBuffer_ has to be at least that large.
            Marshal.Copy(scratchBuffer_, 0, ptrLine, matrixSize*floatSize_*2);
            // Only the region access reference is released; the image is returned open, and the
            // caller closes it.
            if (Marshal.IsComObject(access)) Marshal.FinalReleaseComObject(access);
            return image;
        }

        /// <summary>
        /// Mcs the image to work item.
        /// </summary>
        /// <param name="mcImage">The mc image.</param>
        /// <param name="workItem">The work item.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="size">The size.</param>
        /// <param name="channel">The channel.</param>
        private void McImageToWorkItem(McImage mcImage, DataWorkItem workItem, int offset, int size, int channel)
        {
            // size is a byte count, so length is the number of floats written; for example, a
            // 4096-byte region gives 1024.
            int length = size / 4;

            var mcAccess = (McRegionAccess) mcImage.CreateRegionAccess();
            IntPtr ptrLine = mcAccess.GetLinePointer(0);
            // Pulls width × height pairs of 4-byte floats from the image into scratchBuffer_
            // before picking one channel out.
            Marshal.Copy(ptrLine, scratchBuffer_, 0, mcImage.Width * mcImage.Height * 2 * 4);

            // Starts at byte 0 for channel 0 and at byte 4 for any other channel, then steps 8
            // bytes per pixel; so channel 1 of pixel 2 is read from bytes 20 to 23 and written at
            // offset + 8.
            int currentSrcOffset = channel == 0 ? 0 : 4;
            for (int i = 0; i < length; i++)
            {
                Buffer.BlockCopy(scratchBuffer_, currentSrcOffset, workItem.Data, offset + (4*i), 4);
                currentSrcOffset += 8;
            }

            if (Marshal.IsComObject(mcAccess)) Marshal.FinalReleaseComObject(mcAccess);
        }

        /// <summary>
        /// Initializes the supplement.
        /// </summary>
        /// <param name="workItem">The work item.</param>
        private void InitializeSupplement(DataWorkItem workItem)
        {
            // Frames × output frame Size bytes: room for one channel of every region of every
            // frame, with no metadata.
            supplementalBuffer_ = new byte[workItem.Frames * OutputFormat.FrameFormat.Size];
        }

        /// <summary>
        /// Adds the supplement.
        /// </summary>
        /// <param name="workItem">The work item.</param>
        /// <param name="fFTOutput">The output.</param>
        private void AddSupplement(DataWorkItem workItem, FastFourierTransformOutput fFTOutput)
        {
            // The new supplement has the buffer's length and receives a full copy of it before
            // being attached to the work item.
            var supplement = ForwardFastFourierTransformSupplement.Create(fFTOutput, supplementalBuffer_.Length);
            Buffer.BlockCopy(supplementalBuffer_, 0, supplement.Data, 0, supplementalBuffer_.Length);
            workItem.AddSupplement(supplement);
        }

        /// <summary>
        /// To the supplement.
        /// </summary>
        /// <param name="mcImage">The mc image.</param>
        /// <param name="roi">The roi.</param>
        /// <param name="channel">The channel.</param>
        /// <param name="supplementOffset">The supplement offset.</param>
        private void ToSupplement(McImage mcImage, int roi, int channel, int supplementOffset)
        {
            var mcAccess = (McRegionAccess)mcImage.CreateRegionAccess();
            IntPtr ptrLine = mcAccess.GetLinePointer(0);

            // Same deinterleaving as McImageToWorkItem, but it writes width × height floats into
            // supplementalBuffer_ at supplementOffset instead of into the work item.
            int mcImageSize = mcImage.Width * mcImage.Height;
            Marshal.Copy(ptrLine, scratchBuffer_, 0, mcImageSize * 2 * 4);

            int currentOffset = 0;
            if (channel != 0) 
                currentOffset = 4;

            for (int i = 0; i < mcImageSize; i++)
            {
                Buffer.BlockCopy(scratchBuffer_, currentOffset, supplementalBuffer_, supplementOffset + (4 * i), 4);
                currentOffset += 8;
            }
            if (Marshal.IsComObject(mcAccess)) Marshal.FinalReleaseComObject(mcAccess);
        }

        /// <summary>
        /// Updates the frame flow.
        /// </summary>
        private void UpdateFrameFlow()
        {
            // The frame flow depends only on the Output mode.
            FrameFlow = FastFourierTransformDataProcess.GetFrameFlow(Output);
        }

        /// <summary>
        /// Customizes the output format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns></returns>
        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            // The output frame format depends on Output; a sensor format is derived only when the
            // input has one, and otherwise the output has none.
            FrameDataFormat outputFrameFormat = FastFourierTransformDataProcess.GetOutputFrameFormat(Output, format.FrameFormat);
            SensorDataFormat outputSensorFormat = format.SensorFormat != null 
                ? FastFourierTransformDataProcess.GetOutputSensorFormat(Output, format.SensorFormat) 
                : null;
            
            return format.With(sensorFormat: outputSensorFormat, frameFormat: outputFrameFormat);
        }
    }
}
