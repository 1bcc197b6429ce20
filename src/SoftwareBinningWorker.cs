/*
 * Reduces the resolution of each region of each frame by software binning with the McBinning
 * operator, rewriting the work item's data in place from the input layout into the smaller output
 * layout. Binning factors come either from OutputRegion, taken relative to the input sensor
 * regions, or from the Binning list. Setting either property recomputes FrameFlow, and both
 * setters call UpdateOutputFormat. OnPrepareWorkSpace creates the operator and caches the output
 * region count and per-frame metadata size that OnSoftwareBinning loops over, so it must run
 * before processing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    internal class SoftwareBinningWorker : DataWorker
    {
        /// <summary>
        /// The _output region
        /// </summary>
        private RegionOfInterestCollection outputRegion_;

        /// <summary>
        /// The _mc binning
        /// </summary>
        private MediaCy.IQL.Spectral.McBinning McBinning_;

        /// <summary>
        /// Gets or sets the output region.
        /// </summary>
        /// <value>
        /// The output region.
        /// </value>
        public RegionOfInterestCollection OutputRegion
        {
            get { return outputRegion_; }
            set
            {
                // Recomputes only when the value changes, except that while no region is set any
                // value, even null, is stored and recomputed.
                if (outputRegion_ == null || !(outputRegion_.Equals(value)))
                {
                    outputRegion_ = value;
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        /// <summary>
        /// Starts as an empty list rather than null, so Binning.Count and Binning.ToList work
        /// before a value is assigned.
        /// </summary>
        private ReadOnlyCollection<SoftwareBinning> softwareBinningValues_ = new ReadOnlyCollection<SoftwareBinning>(new List<SoftwareBinning>());
        /// <summary>
        /// Gets or sets the binning.
        /// </summary>
        /// <value>
        /// The binning.
        /// </value>
        public ReadOnlyCollection<SoftwareBinning> Binning
        {
            get { return softwareBinningValues_; }
            set
            {
                // Compares references only, so assigning a different list with the same factors
                // still recomputes the frame flow and output format.
                if(softwareBinningValues_ == value)
                    return;

                softwareBinningValues_ = value;
                FrameFlow = SoftwareBinningDataProcess.GetFrameFlow(value);
                
                UpdateOutputFormat();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareBinningWorker"/> class.
        /// </summary>
        public SoftwareBinningWorker(): base("Software Binning")
        {
        }

        /// <summary>
        /// The _region formats count
        /// </summary>
        private int regionFormatsCount_ = 0;

        /// <summary>
        /// The _frame meta data size
        /// </summary>
        private int frameMetaDataSize_ = 0;

        /// <summary>
        /// Called when [tear down workspace].
        /// </summary>
        internal override void OnTearDownWorkspace()
        {
            regionFormatsCount_ = 0;
            frameMetaDataSize_ = 0;
        }
        
        /// <summary>
        /// Called when [prepare work space].
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            McBinning_ = (MediaCy.IQL.Spectral.McBinning)RouterEngine.CreateOperator("McBinning", null, null);
            regionFormatsCount_ = OutputFormat.FrameFormat.RegionFormats.Count;
            // The per-frame metadata size is the gap between the output frame Stride and its Size.
            frameMetaDataSize_ = OutputFormat.FrameFormat.Stride - OutputFormat.FrameFormat.Size;
        }

        /// <summary>
        /// Processes the specified item.
        /// </summary>
        /// <param name="workItem">The item.</param>
        /// <returns></returns>
        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            return OnSoftwareBinning(workItem);
        }

        private List<SoftwareBinning> NormalizeBinning()
        {
            List<SoftwareBinning> bin = null;
            // Returns null without an input sensor format. Otherwise each entry is the output
            // binning divided by the input binning of the same region, in integer division, for as
            // many regions as both lists share. For example, output 4×3 over input 2×2 gives 2×1.
            if (InputFormat != null && InputFormat.SensorFormat != null)
            {
                bin = new List<SoftwareBinning>();

                for (int i = 0; i < Math.Min(InputFormat.SensorFormat.Regions.Count, outputRegion_.Count); i++)
                {
                    bin.Add(new SoftwareBinning(outputRegion_[i].XBinning / InputFormat.SensorFormat.Regions[i].XBinning,
                        outputRegion_[i].YBinning / InputFormat.SensorFormat.Regions[i].YBinning));
                }
            }
            return bin;
        }
        /// <summary>
        /// Updates the frame flow.
        /// </summary>
        private void UpdateFrameFlow()
        {
            if (outputRegion_ != null)
            {
                // Prefers binning relative to the input sensor; when that is not available, the
                // output regions' own binning is used.
                List<SoftwareBinning> bin = outputRegion_.Select(r => new SoftwareBinning(r.XBinning, r.YBinning)).ToList();
                var normalizedBin = NormalizeBinning();
                FrameFlow = SoftwareBinningDataProcess.GetFrameFlow(normalizedBin ?? bin);
            }
            else
            {
                FrameFlow = SoftwareBinningDataProcess.GetFrameFlow(Binning);
            }
        }

        /// <summary>
        /// Customizes the output format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns></returns>
        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            List<SoftwareBinning> bin = null;
            List<SoftwareBinning> outputBin = null;
            // With OutputRegion set, relative binning is used when the input has a sensor format,
            // and the output regions' own binning otherwise; without OutputRegion, the Binning
            // list is used.
            if (outputRegion_ != null)
            {
                outputBin = outputRegion_.Select(r => new SoftwareBinning(r.XBinning, r.YBinning)).ToList();
                bin = NormalizeBinning();
            }
            else
            {
                bin = Binning.ToList();
            }
            FrameDataFormat outputFrameFormat = SoftwareBinningDataProcess.GetOutputFrameFormat(bin ?? outputBin,
                format.FrameFormat);
            SensorDataFormat outputSensorFormat = SoftwareBinningDataProcess.GetOutputSensorFormat(bin ?? outputBin,
                format.SensorFormat);

            return format.With(sensorFormat: outputSensorFormat, frameFormat: outputFrameFormat);
        }

        private DataWorkItem OnSoftwareBinning(DataWorkItem item)
        {
            // Without an output sensor format, Binning must hold either one entry per output
            // region or a single entry shared by all regions.
            if (OutputFormat.SensorFormat == null && regionFormatsCount_ != Binning.Count && Binning.Count != 1)
                throw new InvalidOperationException("It is not possible to before binning with the current setup!");

            int itemOffset = 0;
            bool binningSameForAllRegion = item.RouteFormat.FrameFormat.RegionFormats.Count > 1 && Binning.Count == 1 ? true : false;

            item.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);   
            for (int frame = 0; frame < item.Frames; frame++)
            {
                // frameOffset walks the input regions of this frame. itemOffset is the write
                // cursor in the output layout and runs on across frames. Both point into the same
                // item.Data.
                int frameOffset = 0;
                for (int i = 0; i < regionFormatsCount_; i++)
                {
                    int currentSize = OutputFormat.FrameFormat.RegionFormats[i].Size;
                    int currentStride = OutputFormat.FrameFormat.RegionFormats[i].Stride;
                    int metaDataSize = currentStride - currentSize;

                    // The source byte offset of this region in the input layout, used by the
                    // unbinned copy and by the metadata copy.
                    int currentFrameOffset = (frame * item.RouteFormat.FrameFormat.Stride) + frameOffset;

                    uint xBin, yBin;
                    // With a sensor format, each factor is the output binning over the input
                    // binning of the region; for example, 4 over 2 gives 2.
                    if (OutputFormat.SensorFormat != null)
                    {
                        xBin = (uint)OutputFormat.SensorFormat.Regions[i].XBinning / (uint)InputFormat.SensorFormat.Regions[i].XBinning;
                        yBin = (uint) OutputFormat.SensorFormat.Regions[i].YBinning / (uint)InputFormat.SensorFormat.Regions[i].YBinning;
                    }
                    else
                    {
                        xBin = (uint) Binning[binningSameForAllRegion ? 0 : i].XBinning;
                        yBin = (uint) Binning[binningSameForAllRegion? 0 : i].YBinning;
                    }

                    // A 1×1 factor needs no operator, so the region is moved unchanged to the
                    // write cursor.
                    if (xBin != 1 || yBin != 1)
                    {
                        // This frame's image is selected only when the item has several frames.
                        if (item.Frames > 1)
                            item.Images[i].ActiveFrameRange = frame;
                        
                        McBinning_.DirectionX = xBin;
                        McBinning_.DirectionY = yBin;
                        McImage mcBin = (McImage)McBinning_.Bin(xBin, yBin, item.Images[i]);

                        var mcAccess = (McRegionAccess)mcBin.CreateRegionAccess();
                        IntPtr ptrLine = mcAccess.GetLinePointer(0);
                        // currentSize bytes of binned pixels are copied from the first line
                        // pointer of the binned image to the write cursor.
                        Marshal.Copy(ptrLine, item.Data, itemOffset, currentSize);

                        // The region access and the binned image are both released straight away,
                        // for each region of each frame.
                        if (Marshal.IsComObject(mcAccess)) Marshal.FinalReleaseComObject(mcAccess);
                        mcBin.Close();
                        if (Marshal.IsComObject(mcBin)) Marshal.FinalReleaseComObject(mcBin);
                    }
                    else
                    {
                        Buffer.BlockCopy(item.Data, currentFrameOffset, item.Data, itemOffset, currentSize);
                    }

                    // Per-region metadata trails the region's pixels: it is read just after the
                    // input region Size and written just after the output pixels.
                    if (metaDataSize > 0)
                    {
                        Buffer.BlockCopy(item.Data, currentFrameOffset + item.RouteFormat.FrameFormat.RegionFormats[i].Size,
                            item.Data, itemOffset + currentSize, metaDataSize);
                    }

                    // The write and read cursors advance by the output and input region strides
                    // respectively.
                    itemOffset += currentStride;
                    frameOffset += item.RouteFormat.FrameFormat.RegionFormats[i].Stride;
                }
                //Meta data Per Frame
                if (frameMetaDataSize_ > 0)
                {
                    // Per-frame metadata is read from after this frame's pixel data, at input
                    // frame Size × (frame + 1) plus frame × metadata size; for example, Size 1000
                    // and metadata 16 give 3032 for frame 2.
                    var framePtr = Marshal.UnsafeAddrOfPinnedArrayElement(item.Data, (item.RouteFormat.FrameFormat.Size * (frame + 1)) + (frame * frameMetaDataSize_));
                    Marshal.Copy(framePtr, item.Data, itemOffset, frameMetaDataSize_);
                    itemOffset += frameMetaDataSize_;
                }
            }
            // The item is relabelled with the output format only after every frame has been
            // rewritten.
            item.ReinterpretRouteFormat(OutputFormat);
            return item;
        }
    }
}
