/*
 * Point-wise unary worker that applies exponential, inverse, logarithm, power or square root to
 * every pixel of a work item, choosing the operation and constant from its
 * PointwiseUnaryDataProcess. The constructor derives the worker's frame flow from that process.
 * The output format likewise comes from the process's static helpers for the chosen operation and
 * constant. OnProcess changes the item's pixel format to the output format, then runs the chosen
 * operation in place on each frame of each region and returns the same item.
 */
using System;
using MediaCy.IQL.Engine;
using MediaCy.IQL.Operations;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    internal class PointWiseUnaryProcess : DataWorker
    {
        private float e_ = 2.7182817f;

        public PointWiseUnaryProcess(PointwiseUnaryDataProcess dataProcess)
            : base("Point-wise Unary Process")
        {
            // DataProcess must be set before UpdateFrameFlow, because that method casts it. While
            // InputFormat is still null, the flow change leaves OutputFormat null.
            DataProcess = dataProcess;
            UpdateFrameFlow();
        }

        internal override void OnTearDownWorkspace()
        {
        }

        internal override void OnPrepareWorkSpace()
        {
        }

        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            PointwiseUnaryDataProcess process = (PointwiseUnaryDataProcess)DataProcess;
            IMcOperations2 operations = (IMcOperations2)mcOperations_;

            // The pixel format is converted before any operation, so the in-place operations work
            // on data already in the output pixel format.
            workItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);
            for (int frame = 0; frame < workItem.Frames; frame++)
            {
                for (int region = 0; region < workItem.RouteFormat.FrameFormat.RegionFormats.Count; region++)
                {
                    ((IMcImage)workItem.Images[region]).ActiveFrameRange = frame;
                    McImage image = workItem.Images[region];
                    switch (process.Operation)
                    {
                        case PointwiseUnaryOperation.Exponential:
                            operations.Exp(process.Constant, image);
                            break;
                        case PointwiseUnaryOperation.Inverse:
                            operations.Inverse(process.Constant, image);
                            break;
                        case PointwiseUnaryOperation.Logarithm:
                        {
                            // Only bases 2 and 10 change the scale. Any other constant leaves the
                            // scale at 1. For base 2 the scale is 1 / ln 2, about 1.4427, and for
                            // base 10 it is 1 / ln 10, about 0.4343. Both compare exactly, because
                            // 2 and 10 are exact in float and double.
                            float logBase = process.Constant.Value;
                            float scale = 1f;
                            if (logBase == 2d)
                            {
                                scale = (float)(1d / Math.Log(2d, e_));
                            }
                            else if (logBase == 10d)
                            {
                                scale = (float)(1d / Math.Log(10d, e_));
                            }
                            operations.Log(scale, image);
                            break;
                        }
                        case PointwiseUnaryOperation.Power:
                            // Only the constant's numeric value is passed, together with a fixed
                            // 0, unlike the other cases, which pass the constant itself.
                            operations.X2Y(process.Constant.Value, 0, image);
                            break;
                        case PointwiseUnaryOperation.SquareRoot:
                            operations.Sqrt(process.Constant, image);
                            break;
                        // Any operation not listed throws, so a new enum member needs its own case
                        // here.
                        default:
                            throw new InvalidOperationException("Unsupported Operation Selected!");
                    }
                }
            }
            return workItem;
        }

        /// <summary>
        /// The flow depends only on the operation and the constant. Going through the FrameFlow
        /// setter rebuilds the output format and raises FrameFlowChanged.
        /// </summary>
        private void UpdateFrameFlow()
        {
            PointwiseUnaryDataProcess process = (PointwiseUnaryDataProcess)DataProcess;
            FrameFlow = PointwiseUnaryDataProcess.GetFrameFlow(process.Operation, process.Constant);
        }

        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            PointwiseUnaryDataProcess process = (PointwiseUnaryDataProcess)DataProcess;
            FrameDataFormat frameFormat = PointwiseUnaryDataProcess.GetOutputFrameFormat(process.Operation, process.Constant, format.FrameFormat);
            // A work item without a sensor format keeps a null one; the sensor helper is called
            // only when one exists.
            SensorDataFormat sensorFormat = format.SensorFormat != null
                ? PointwiseUnaryDataProcess.GetOutputSensorFormat(process.Operation, process.Constant, format.SensorFormat)
                : null;
            return format.With(sensorFormat, null, null, null, frameFormat, null);
        }
    }
}
