/*
 * Combines two inputs pixel by pixel with add, multiply, max, min, divide or subtract, writing the
 * result in place into one of them. The second operand is another work item or, when none is
 * supplied, a constant. The constructor follows the parent's input-format changes to keep the
 * output format current. OnPrepareWorkSpace decides whether the primary input carries the result.
 * OnProcess swaps the inputs when it does not, converts pixel formats, and checks whether one side
 * is a 1x1-per-region value to read as a scalar. It then applies the operation frame by frame and
 * region by region, marks ad hoc frames and recycles the consumed input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MediaCy.IQL.Engine;
using MediaCy.IQL.Operations;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    class PointWiseBinaryProcess : DataWorker
    {
        /// <summary>
        /// When false, the inputs swap roles in OnProcess. Subtract and divide are then rewritten
        /// so the operand order still matches primary op secondary.
        /// </summary>
        bool doesPrimaryFlowThrough_;
        readonly DataProcessWorker parent_;

        public PointWiseBinaryProcess(PointwiseBinaryDataProcess process, DataProcessWorker parent)
            : base("Point-wise Binary Process")
        {
            parent_ = parent;
            //Do not enqueue as output will always be output of another DataWorker!.
            parent_.InputFormatChanged += (s, e) => UpdateOutputFormat();

            DataProcess = process;
            // The frame flow is copied from the process once, at construction.
            FrameFlow = DataProcess.FrameFlow;
        }

        internal override void OnTearDownWorkspace()
        {
        }


        /// <summary>
        /// Prepare space for processing
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            var process = ((PointwiseBinaryDataProcess)DataProcess);
            // Recomputed on every workspace preparation from the parent's current input format.
            doesPrimaryFlowThrough_ = PointwiseBinaryDataProcess.IsOutputBasedOnPrimaryInputSource(
                process.Operation,
                process.PrimaryInputSource,
                process.SecondaryInputSource,
                process.PreviousProcesses,
                parent_.InputFormat.FrameFormat,
                parent_.InputFormat.SensorFormat);
        }

        public object GetConstantSource()
        {
            var process = ((PointwiseBinaryDataProcess)DataProcess);
            // The cast throws InvalidCastException unless the secondary source is a
            // ConstantValueDataSource. It is reached only when no secondary item is supplied.
            return ((ConstantValueDataSource)process.SecondaryInputSource).ConstantValue;
        }

        enum Reduction { None, Primary, Secondary }

        /// <summary>
        /// Reads a single pixel value at the start of a region as a boxed scalar. An item with one
        /// region serves that region for every index. The offset is frame * frame stride plus the
        /// strides of the earlier regions. With region strides 4 and 4 and frame stride 8, frame 2
        /// region 1 reads at 16 + 4 = 20.
        /// </summary>
        object ReduceToValue(DataWorkItem itemToReduce, int frame, int region)
        {
            if (itemToReduce.RouteFormat.FrameFormat.RegionFormats.Count == 1)
                region = 0;

            var regionOffset = 0;
            for (var i = 0; i < region; ++i)
                regionOffset += itemToReduce.RouteFormat.FrameFormat.RegionFormats[i].Stride;

            var offset = frame * itemToReduce.RouteFormat.FrameFormat.Stride + regionOffset;
            switch (itemToReduce.RouteFormat.FrameFormat.PixelFormat)
            {
                case PixelDataFormat.Float:
                    return BitConverter.ToSingle(itemToReduce.Data, offset);
                case PixelDataFormat.UShort:
                    return BitConverter.ToUInt32(itemToReduce.Data, offset);
                case PixelDataFormat.Byte:
                    return BitConverter.ToUInt16(itemToReduce.Data, offset);
                default:
                    throw new InvalidOperationException("ReduceToValue: Illegal Pixel Format Encountered!");
            }
        }

        /// <summary>
        /// Returns None when either item is missing or both share a region layout, by reference or
        /// by SameLayoutComparer. Otherwise the side whose regions are all 1x1 is reduced to
        /// scalars. The secondary is tested first, so if both sides are 1x1 the secondary is
        /// reduced. If neither is, the step throws.
        /// </summary>
        Reduction ReduceRequired(DataWorkItem primary, DataWorkItem secondary)
        {
            if ((primary != null) && (secondary != null))
            {
                var isSameRegionLayout = (primary.RouteFormat.FrameFormat.RegionFormats ==
                                          secondary.RouteFormat.FrameFormat.RegionFormats)
                                         || primary.RouteFormat.FrameFormat.RegionFormats.SequenceEqual(
                                             secondary.RouteFormat.FrameFormat.RegionFormats,
                                             RegionDataFormat.SameLayoutComparer);
                
                if (!isSameRegionLayout)
                {
                    if (secondary.RouteFormat.FrameFormat.RegionFormats.All(p => ((p.Width == 1) && (p.Height == 1))))
                        return Reduction.Secondary;

                    if (primary.RouteFormat.FrameFormat.RegionFormats.All(p => ((p.Width == 1) && (p.Height == 1))))
                        return Reduction.Primary;

                    throw new InvalidProgramException("Region Formats for Pointwise Binary Process are incorrect!");
                }
            }

            return Reduction.None;
        }


        /// <summary>
        /// Process the data work item
        /// </summary>
        public override DataWorkItem OnProcess(DataWorkItem primaryItem, DataWorkItem secondaryItem)
        {
            // Only the capacity is set here; the list starts empty and gains exactly one entry per
            // frame in the loop below.
            var adhocFrames = new List<bool>(primaryItem.Frames);

            if (!doesPrimaryFlowThrough_)
            {
                var temp = primaryItem;
                primaryItem = secondaryItem;
                secondaryItem = temp;
            }

            // The secondary is converted only when it will be used as an image. A reduced
            // secondary is read in its own pixel format by ReduceToValue.
            primaryItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
            var reduction = ReduceRequired(primaryItem, secondaryItem);
            if ((secondaryItem != null)
                && (reduction != Reduction.Secondary))
                secondaryItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

            // The 1x1 primary of a primary reduction, kept aside once the other item is the
            // destination.
            DataWorkItem reducedPrimary = null;
            // primaryItem can be replaced inside this loop on a primary reduction, and the loop
            // bound is re-read each time, so later frame and region counts come from the new
            // destination.
            for (int f = 0; f < primaryItem.Frames; ++f)
            {
                var isPrimaryFrameIntermediate = primaryItem.IsIntermediateFrame(f);

                var b = secondaryItem;
                var source2 = b != null ? (object)b : GetConstantSource();
                var isSecondaryFrameIntermediate = (b != null) ? b.IsIntermediateFrame(f) : false;

                // A frame counts as ad hoc only when neither input's frame is intermediate.
                if (isSecondaryFrameIntermediate || isPrimaryFrameIntermediate)
                    adhocFrames.Add(false);  // Normal Frame
                else
                    adhocFrames.Add(true);  // Adhoc Frame

                for (int j = 0; j < primaryItem.RouteFormat.FrameFormat.RegionFormats.Count; ++j)
                {
                    var source2Region = source2;
                    if (source2 is DataWorkItem)
                    {
                        switch (reduction)
                        {
                            case Reduction.None:
                                source2Region = ((DataWorkItem)source2).Images[j];
                                break;
                            case Reduction.Secondary:
                                source2Region = this.ReduceToValue((DataWorkItem)source2, f, j);
                                break;
                            case Reduction.Primary:
                                {
                                    // On the first primary reduction the 1x1 item is saved and the
                                    // other item becomes the destination. Later passes keep the
                                    // saved item because of ??. Scalars are then read from it for
                                    // each frame and region.
                                    reducedPrimary = reducedPrimary ?? primaryItem;
                                    primaryItem = ((DataWorkItem)source2);
                                    source2Region = this.ReduceToValue(reducedPrimary, f, j);
                                }
                                break;
                        }
                    }

                    // Multi-frame items point each region image at frame f before it is used as
                    // the destination.
                    if (primaryItem.Frames > 1)
                        primaryItem.Images[j].ActiveFrameRange = f;

                    var destinationImage = primaryItem.Images[j];

                    switch (((PointwiseBinaryDataProcess)DataProcess).Operation)
                    {
                        case PointwiseBinaryOperation.Add:
                            mcOperations_.AddEx(source2Region, 0, mcConversionMode.mcScaleOut, destinationImage);
                            break;

                        case PointwiseBinaryOperation.Multiply:
                            mcOperations_.MultEx(source2Region, 0, mcConversionMode.mcScaleOut, destinationImage);
                            break;

                        case PointwiseBinaryOperation.Max:
                            mcOperations_.Max(source2Region, destinationImage);
                            break;

                        case PointwiseBinaryOperation.Min:
                            mcOperations_.Min(source2Region, destinationImage);
                            break;

                        case PointwiseBinaryOperation.Divide:
                            if (!doesPrimaryFlowThrough_)
                            {
                                // Swapped inputs: inverting the destination and multiplying by
                                // source2 gives source2 / destination, which is the original
                                // primary divided by the original secondary.
                                mcOperations_.Inverse(null, destinationImage);
                                mcOperations_.MultEx(source2Region, 0, mcConversionMode.mcScaleOut, destinationImage);
                            }
                            else
                            {
                                mcOperations_.DivEx(source2Region, 0, mcConversionMode.mcScaleOut, destinationImage);
                            }
                            break;

                        case PointwiseBinaryOperation.Subtract:
                            if (!doesPrimaryFlowThrough_)
                            {
                                // Swapped inputs: negating the destination and adding source2
                                // gives source2 − destination, keeping primary minus secondary.
                                mcOperations_.MultEx(-1d, 0, mcConversionMode.mcScaleOut, destinationImage);
                                mcOperations_.AddEx(source2Region, 0, mcConversionMode.mcScaleOut, destinationImage);
                            }
                            else
                            {
                                mcOperations_.SubEx(source2Region, 0, mcConversionMode.mcScaleOut, destinationImage);
                            }
                            break;

                        default:
                            throw new InvalidOperationException("Unsupported Operation Selected!");
                    }
                }
            }

            // Builds the intermediate-frame classification from the per-frame ad hoc flags
            // gathered above.
            primaryItem.ReinterpretIntermediateFrames(IntermediateFramePredicates.NormalIsAdHoc(adhocFrames));
            // The input that is not the result is recycled once its data has been combined into it.
            if (secondaryItem != null)
                (reducedPrimary ?? secondaryItem).Recycle();

            // After a swap or a primary reduction, the returned item is the original secondary.
            // With a primary reduction, secondaryItem is that same returned item, which is why the
            // saved 1x1 item is the one recycled.
            return primaryItem;
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            var process = ((PointwiseBinaryDataProcess)DataProcess);

            // The frame and sensor formats come from the parent's input format and the process
            // settings, not from the incoming format. The other fields of format are kept through
            // With.
            var outputFormat = PointwiseBinaryDataProcess.GetOutputFrameFormat(
                process.Operation,
                process.PrimaryInputSource,
                process.SecondaryInputSource,
                process.PreviousProcesses,
                parent_.InputFormat.FrameFormat,
                parent_.InputFormat.SensorFormat);

            var outputSensorFormat = PointwiseBinaryDataProcess.GetOutputSensorFormat(
                process.Operation,
                process.PrimaryInputSource,
                process.SecondaryInputSource,
                process.PreviousProcesses,
                parent_.InputFormat.FrameFormat,
                parent_.InputFormat.SensorFormat);

            return format.With(sensorFormat: outputSensorFormat, frameFormat: outputFormat);
        }
    }
}
