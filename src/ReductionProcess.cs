using System; 
using System.Linq;
using System.Text;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Represents a data process that applies an operation, e.g. it reduces all the 
    /// pixel values to a single sum.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    internal partial class ReductionProcess : DataWorker
    {
        // local copy of metadata size since cannot safely access the DataWorkItem in OnProcess
        private Int32 metaDataSize_;

        /// <summary>
        /// Defaults to the enum's zero value until set, and the frame flow and output format are
        /// not computed for it until Operation changes.
        /// </summary>
        private ReductionOperation operation_;

        /// <summary>
        /// Gets or sets the type of operation performed on the captured data.
        /// </summary>
        /// <value>The type of operation in the range of <see cref="ReductionOperation"/>.</value>
        public ReductionOperation Operation
        {
            get { return operation_; }
            set
            {
                if (operation_ != value)
                {
                    operation_ = value;

                    // Frame flow is updated before the output format, so the format recalculation
                    // already sees the new flow.
                    UpdateFrameFlow();
                    UpdateOutputFormat();
                }
            }
        }

        ///<summary>
        /// Computes the reduction operation of choice and returns the value.</summary>
        /// <param name="workItem">Data work item for processing.</param>
        /// <param name="frame">Frame number.</param>
        /// <param name="region">Region number.</param>
        /// <param name="regionOffset">Offset of region in frame.</param>
        private double ComputeStatistics(DataWorkItem workItem, int frame, int region, int regionOffset)
        {
            // Byte offset of the region: the frame's start plus the strides of the input regions
            // before it (regionOffset).
            int startFramePixelIndex = (frame * workItem.RouteFormat.FrameFormat.Stride) + regionOffset;
            int totalPixels = workItem.RouteFormat.FrameFormat.RegionFormats[region].Height * 
                                    workItem.RouteFormat.FrameFormat.RegionFormats[region].Width;

            // Uses the work item's current pixel format, which OnProcess has already changed to
            // the output format.
            switch (workItem.RouteFormat.FrameFormat.PixelFormat)
            {
                case PixelDataFormat.Float32:
                    return DoMath32f(workItem.Data, startFramePixelIndex, totalPixels);

                case PixelDataFormat.Int32:
                    return DoMath32i(workItem.Data, startFramePixelIndex, totalPixels);

                case PixelDataFormat.Int16:
                    return DoMath16i(workItem.Data, startFramePixelIndex, totalPixels);

                default:
                    throw new InvalidOperationException("Unsupported Reduction Operation!");
            }
        }

        /// <summary>
        /// Initializes an instance of the data process.
        /// </summary>
        public ReductionProcess()
            : base("Reduction") { }

        /// <summary>
        /// Tears down the workspace of the worker.
        /// </summary>
        internal override void OnTearDownWorkspace() { }

        /// <summary>
        /// Prepares the workspace of the worker.
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            // store metadata size.
            metaDataSize_ = OutputFormat.FrameFormat.MetadataFormat.Stride;
        }

        /// <summary>
        /// Processes the specified work item into a new data work item.
        /// </summary>
        /// <param name="workItem">The work item to process.</param>
        /// <param name="secondaryItem">Operand data that is used internally for computations.</param>
        /// <returns>A new object that contains the processed data.</returns>
        public override DataWorkItem OnProcess(DataWorkItem workItem, DataWorkItem secondaryItem = null)
        {
            // convert the input data to the output pixel format before reducing
            workItem.ChangePixelFormat(OutputFormat.FrameFormat.PixelFormat);

            // Byte offset of the current output frame in newData; it grows by one output stride
            // per frame.
            int count = 0;                                                              //for frame copying
            // One output stride per input frame, holding the reduced values and any metadata.
            byte[] newData = new byte[OutputFormat.FrameFormat.Stride * workItem.Frames];    

            for (Int32 i = 0; i < workItem.Frames; i++)                  // for frame
            {
                int regionOffset = 0;                                   // for region
                int inputRegionOffset = 0;                              // for input region
                // Loops over the input region count, advancing the input offset by the input region
                // strides and the output offset by the output region strides, so input and output
                // must have the same number of regions.
                for (Int32 j = 0; j < workItem.RouteFormat.FrameFormat.RegionFormats.Count; //for region
                    regionOffset += OutputFormat.FrameFormat.RegionFormats[j].Stride,
                    inputRegionOffset += workItem.RouteFormat.FrameFormat.RegionFormats[j].Stride, j++)
                {
                    // ComputeStatistics() returns double to cover all possibilities and we have
                    // to cast to appropriate type based on outputFormat.PixelDataFormat.
                    var bitValue = ComputeStatistics(workItem, i, j, inputRegionOffset);
                    // The double is cast to the output width. Integer formats are cast to unsigned
                    // types, so values outside their range wrap or are cut.
                    switch (OutputFormat.FrameFormat.PixelFormat)
                    {
                        case PixelDataFormat.Int16:
                            Buffer.BlockCopy(BitConverter.GetBytes((UInt16)bitValue), 0, newData, count + regionOffset,2); break;
                        case PixelDataFormat.Float32:
                            Buffer.BlockCopy(BitConverter.GetBytes((Single)bitValue), 0, newData, count + regionOffset, 4); break;
                        case PixelDataFormat.Int32:
                            Buffer.BlockCopy(BitConverter.GetBytes((UInt32)bitValue), 0, newData, count + regionOffset, 4); break;
                    }
                        
                }
                // copy the frame metadata, if any
                if (metaDataSize_ != 0)
                {
                    // Metadata is read past each input frame's pixel data and written past each
                    // output frame's pixel data, using the size saved in OnPrepareWorkSpace.
                    Buffer.BlockCopy(workItem.Data, workItem.RouteFormat.FrameFormat.Stride * i + workItem.RouteFormat.FrameFormat.Size, newData, OutputFormat.FrameFormat.Stride * i + OutputFormat.FrameFormat.Size, metaDataSize_);
                }
                // Moves to the next output frame, in step with the i-based offsets in the metadata
                // copy.
                count += OutputFormat.FrameFormat.Stride;                           //inc the frame
            }

            // since frame stride and set frame formats changed, must reinterpret respective to output's new format
            workItem.ReinterpretRouteFormat(OutputFormat);

            // copy new data over raw data
            Buffer.BlockCopy(newData, 0, workItem.Data, 0, newData.Length);

            return workItem;
        }

        private void UpdateFrameFlow()
        {
            // The flow depends only on the operation, so it is recomputed whenever the operation
            // changes.
            FrameFlow = ReductionDataProcess.GetFrameFlow(Operation);
        }

        /// <summary>
        /// Customizes the output format pre-flight check; data processes that inherit from the class must implement
        /// this method to specify the output format. The custom output format must be compatible with the output format being specialized.
        /// </summary>
        /// <param name="format">The base format.</param>
        /// <returns>A new, customized output format.</returns>
        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            // Get frame format
            var frame = ReductionDataProcess.GetOutputFrameFormat(Operation, format.FrameFormat);

            // get sensor format
            var sensor = format.SensorFormat != null ? ReductionDataProcess.GetOutputSensorFormat(Operation, format.SensorFormat) : null;

            // new route format
            RouteDataFormat newFormat = format.With(sensorFormat: sensor, frameFormat: frame);

            return newFormat;
        }
    }
}
