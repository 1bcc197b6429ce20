namespace TorleTo.DataProcessing
{
    #region Using Directives

    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Threading;

    using TorleTo.DataStorage;
    using TorleTo.SupportServices.Threading;
    using TorleTo.SensingDevices;
    #endregion

    #region InputFilePostProcess

    /// <summary>
    /// Perform post processing of input files
    /// </summary>
    public class InputFilePostProcess
    {
        #region PostProcessProgressUpdate

        /// <summary>
        /// Raised from whatever thread the router reports storage progress on, with a whole-number
        /// percentage of FramesToStore.
        /// </summary>
        public event ProgressChangedEventHandler PostProcessProgressUpdate;

        #endregion

        #region PostProcessCompleted

        /// <summary>
        /// Raised after the input file has been closed; Cancelled is also set when the router
        /// result is null or aborted.
        /// </summary>
        public event RunWorkerCompletedEventHandler PostProcessCompleted;

        #endregion

        #region Constructor

        /// <summary>
        /// Accumulations starts at 1 so the frame count divided by it in the DoWork handlers never
        /// divides by zero.
        /// </summary>
        internal InputFilePostProcess()
        {
            worker_ = new ActivationContextAwareBackgroundWorker();
            worker_.RunWorkerCompleted += InputFilePostProcess_RunWorkerCompleted;
            worker_.DoWork += InputFilePostProcess_DoWork;
            worker_.WorkerSupportsCancellation = true;
            Accumulations = 1;
            StartFrame = 0;
        }

        #endregion

        #region HandleCrossSection

        /// <summary>
        /// Swaps the background handler, so call it before BeginPostProcess and only once; a second
        /// call would attach the cross-section handler twice.
        /// </summary>
        internal void HandleCrossSection()
        {
            this.worker_.DoWork -= InputFilePostProcess_DoWork;
            this.worker_.DoWork += CrossSectionPostProcess_DoWork;
        }

        #endregion

        #region CancelPostProcess

        /// <summary>
        /// Both are needed: CancelAsync stops the read loop, and the token stops the router, which
        /// may still hold queued work items.
        /// </summary>
        internal void CancelPostProcess()
        {
            this.worker_.CancelAsync();
            if (this.cancellationTokenSource_ != null)
            {
                this.cancellationTokenSource_.Cancel();
            }
        }

        #endregion

        #region BeginPostProcess

        /// <summary>
        /// Begins a post processing on a file 
        /// by running the file frames through the Dataprocessingroute
        /// </summary>
        internal void BeginPostProcess(DataRouter router)
        {
            // RunWorkerAsync throws if the worker is already busy; check NotBusyOrCancelled first.
            this.worker_.RunWorkerAsync(router);
        }

        #endregion

        #region NotBusyOrCancelled

        internal bool NotBusyOrCancelled()
        {
            // A cancelled run counts as available even though the worker may still be finishing.
            return !this.worker_.IsBusy || this.worker_.CancellationPending;
        }

        #endregion

        #region InputFilePostProcess_RunWorkerCompleted

        /// <summary>
        /// Handle worker completion...for now pass through to external code
        /// </summary>
        private void InputFilePostProcess_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The file is closed before subscribers run, so they may safely reopen or delete it.
            this.CloseInputFile();

            RunWorkerCompletedEventHandler handler = this.PostProcessCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region InputFilePostProcess_DoWork

        private void InputFilePostProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            DataRouter router = (DataRouter)e.Argument;
            this.cancellationTokenSource_ = new CancellationTokenSource();
            // Frames counted from StartFrame; the router expects the accumulated count less the
            // initial skips, e.g. 100 frames with 4 accumulations and 1 skip gives 24 results.
            long frames = this.FramesToStore - StartFrame;
            Task<DataProcessingResult> result = router.Start(this.cancellationTokenSource_.Token, (frames / this.Accumulations) - this.InitialSkips, true, 0);
            // Subscribed after Start, so progress raised before this line is not reported.
            router.ProgressInfo.StorageProgress.ProgressUpdated += this.StorageProgress;

            int totalSize = PixelDataFormatInfo.Get(this.InDataType).Size * this.FrameStride;
            // Reads are batched to about 1 MB, e.g. 262144-byte frames give 4 frames per read.
            int numberOfFramesToRead = EnumerableUtils.NumberOfFramesToRead(totalSize, frames);

            if (router.SingleFrameWorkItemsRequired)
            {
                numberOfFramesToRead = 1;
            }

            long filePosition = (this.FrameStride * this.StartFrame) + dataOffset;
            for (long frameNumber = this.StartFrame; frameNumber < this.FramesToStore; )
            {
                // frameNumber is advanced before the read, so work item numbers are the last frame
                // of the block counted from 1 relative to StartFrame.
                frameNumber = frameNumber + numberOfFramesToRead;

                long actualFrameNumber = frameNumber - this.StartFrame;
                DataWorkItem workItem = DataWorkItem.Create(actualFrameNumber, router.Route.InputFormat, numberOfFramesToRead, false);
                this.SpeReader_.Read(workItem.Data, filePosition, (numberOfFramesToRead * this.FrameStride));

                // Move the cursor to the start of the next read
                filePosition = (this.FrameStride * frameNumber) + dataOffset;
                router.ProcessAsync(workItem);

                // The next block shrinks to the frames left, so the final read never passes
                // FramesToStore.
                numberOfFramesToRead = router.SingleFrameWorkItemsRequired ? 1 : EnumerableUtils.NumberOfFramesToRead(totalSize, this.FramesToStore - frameNumber);

                // Listen for cancel; the token stops the router, which still waits for the frames
                // not read.
                if (this.worker_.CancellationPending)
                {
                    e.Cancel = true;
                    this.cancellationTokenSource_.Cancel();
                    break;
                }
            }
            try
            {
                // Waiting lets the router drain every work item already queued, even after a
                // cancel.
                result.Wait();
            }
            catch (AggregateException exceptions)
            {
                exceptions.Flatten();
                // Only cancellations are absorbed; any other inner exception is rethrown out of
                // the handler.
                exceptions.Handle(ex2 => ex2 is OperationCanceledException);
            }
            finally
            {
                // Touching Result on a faulted or cancelled task throws again, so those states are
                // checked first.
                if (result.IsCanceled || result.IsFaulted || result.Result == null || result.Result.Aborted)
                {
                    e.Cancel = true;
                }

                // Unsubscribed in finally so a reused router does not keep reporting to this
                // instance.
                router.ProgressInfo.StorageProgress.ProgressUpdated -= this.StorageProgress;
            }
        }

        private void StorageProgress(Object sender, ProgressUpdateEventArgs e)
        {
            // Based on FramesToStore, not on frames counted from StartFrame, so a run starting
            // late stays below 100.
            float percentCompleted = ((float)(e.FramesStored) / (float)this.FramesToStore) * 100.0f;
            this.ProgressChangedHandler(percentCompleted);
        }

        private void ProgressChangedHandler(float percentCompleted)
        {
            // Truncated to int, so 99.9 is reported as 99.
            ProgressChangedEventArgs args = new ProgressChangedEventArgs((int)percentCompleted, null);
            ProgressChangedEventHandler handler = this.PostProcessProgressUpdate;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get the information about the specified file
        /// </summary>
        internal FileInfo ReadFileInfo { get; private set; }

        /// <summary>
        /// Gets or sets the start frame
        /// </summary>
        internal long StartFrame { get; set; }

        /// <summary>
        /// Gets or sets total frames to post process
        /// </summary>
        internal long FramesToStore { get; set; }

        /// <summary>
        /// Size of a frame in bytes
        /// </summary>
        internal int FrameStride { get; private set; }

        /// <summary>
        /// Gets the region Of Interests
        /// </summary>
        internal RegionOfInterestCollection Regions { get; private set; }

        /// <summary>
        /// Gets the InDataType, the datatype of the input file
        /// </summary>
        internal PixelDataFormat InDataType { get; private set; }

        /// <summary>
        /// Gets the pixelDataFormat
        /// </summary>
        internal PixelDataFormat pixelDataFormat  { get; private set; }

        /// <summary>
        /// Sensor data format
        /// </summary>
        internal SensorDataFormat sensorDataFormat { get; private set; }

        /// <summary>
        /// gets the fileName
        /// </summary>
        internal String FileName { get; set; }

        /// <summary>
        /// number of accumulations
        /// </summary>
        internal long Accumulations { get; set; }

        /// <summary>
        /// Number of frames to skip
        /// </summary>
        internal long InitialSkips { get; set; }

        /// <summary>
        /// selected Region of interest
        /// </summary>
        internal int SelectedRoi { get; set; }
        #endregion

        #region CloseInputFile

        /// <summary>
        /// Safe to call repeatedly; both readers are cleared so the next read reopens the file.
        /// </summary>
        internal void CloseInputFile()
        {
            if (this.DataReader_ != null)
            {
                DataReader_.TearDownDataWorkSpace();
                if (this.SpeReader_ != null)
                {
                    this.SpeReader_.Close();
                }
                this.DataReader_ = null;
                this.SpeReader_ = null;
            }
        }

        #endregion

        #region RunPostProcessSync

        internal DataWorkItem RunPostProcessSync(DataRouter router, long frame)
        {
            // Closes the file even when several single frames are wanted; use PostProcessSync to
            // keep it open between calls.
            var workItem = PostProcessSync(router, frame);
            this.CloseInputFile();
            return workItem;
        }

        #endregion

        #region PostProcessSync

        /// <summary>
        /// This method work same as BeginPostProcess , but worked synchronously
        /// </summary>
        /// <param name="router">The router through which the frames are processed</param>
        /// <param name="frame">the frame to read the data from</param>
        internal DataWorkItem PostProcessSync(DataRouter router, long frame)
        {
            this.cancellationTokenSource_ = new CancellationTokenSource();
            // The router is told to expect exactly one result, which combines the accumulated
            // frames.
            Task<DataProcessingResult> result = router.Start(this.cancellationTokenSource_.Token, 1, true, 0);

            // Reads Accumulations plus InitialSkips consecutive frames from frame, each numbered
            // from 1.
            for (long accumulationFrame = 0; accumulationFrame < this.Accumulations + this.InitialSkips; accumulationFrame++)
            {
                var workItem = DataWorkItem.Create(accumulationFrame + 1, router.Route.InputFormat, 1, false);
                ReadSingleFrame(workItem, frame + accumulationFrame);
                router.ProcessAsync(workItem);
            }

            try
            {
                result.Wait();
            }
            catch (AggregateException exceptions)
            {
                exceptions.Flatten();
                exceptions.Handle(ex2 => ex2 is OperationCanceledException);
            }

            // Result rethrows if the task faulted with something other than a cancellation.
            return result.Result.ResultantWorkItem;
        }

        /// <summary>
        /// since synchronous call ,dont read file asynchronously,
        /// reads single frame from the file
        /// </summary>
        private void ReadSingleFrame(DataWorkItem workItem, long frame)
        {
            ValidateFileAndFrame(frame);
            // Frames are packed back to back after a fixed header of dataOffset bytes.
            long fileOffset = (frame * this.FrameStride) + dataOffset;
            byte[] frameData = new byte[this.FrameStride];
            this.SpeReader_.Read(frameData, fileOffset, this.FrameStride);
            CopySelectedRegion(frameData, workItem);
        }

        /// <summary>
        /// basic checks to validate whether the file/ Frame numbers are right
        /// </summary>
        private void ValidateFileAndFrame(long frame)
        {
            if (String.IsNullOrEmpty(this.FileName))
            {
                throw new ArgumentException("Invalid input file");
            }
            if (this.ReadFileInfo == null)
            {
                ReadInputFileInfo(this.FileName);
            }
            else if (this.DataReader_ == null)
            {
                this.DataReader_ = this.ReadFileInfo.OpenRead(this.FileName);
                this.SpeReader_ = this.DataReader_ as SpeReader;
            }
            // Frames are numbered from 0, so the last valid index is FramesToStore - 1.
            if (frame > (this.FramesToStore - 1))
            {
                throw new ArgumentException("Invalid frame");
            }
        }

        #endregion

        #region ReadInputFileInfo

        /// <summary>
        /// Read the input file information
        /// </summary>
        internal void ReadInputFileInfo(String fileName)
        {
            // Resets any earlier StartFrame, since a new file may have fewer frames.
            this.StartFrame = 0;

            this.ReadFileInfo = new FileInfo(fileName);
            this.FramesToStore = this.ReadFileInfo.Frames;
            this.Regions = this.ReadFileInfo.RegionOfInterests;

            this.InDataType = this.ReadFileInfo.DataType;
            this.pixelDataFormat = this.InDataType;

            // When the orientation swaps dimensions, regions are checked against the transposed
            // active area.
            var boundingWidth  = (this.ReadFileInfo.Orientation & ImageOrientation.TransposeFlag) == 0 ? this.ReadFileInfo.ActiveAreaWidth : this.ReadFileInfo.ActiveAreaHeight;
            var boundingHeight = (this.ReadFileInfo.Orientation & ImageOrientation.TransposeFlag) == 0 ? this.ReadFileInfo.ActiveAreaHeight : this.ReadFileInfo.ActiveAreaWidth;
            if (this.Regions.All(r => r.IsInBounds(boundingWidth, boundingHeight)))
            {
                this.sensorDataFormat = new SensorDataFormat(
                    this.ReadFileInfo.ActiveAreaWidth,
                    this.ReadFileInfo.ActiveAreaHeight,
                    this.ReadFileInfo.Orientation,
                    this.ReadFileInfo.RegionOfInterests);
            }
            else
            {
                // Left null when any region lies outside the active area; consumers must handle
                // that.
                this.sensorDataFormat = null;
            }

            this.FrameStride = this.ReadFileInfo.FrameStride;

            // An existing reader is kept, so reading info for another file without CloseInputFile
            // first keeps the old reader.
            if (this.DataReader_ == null)
            {
                this.DataReader_ = this.ReadFileInfo.OpenRead(fileName);
            }

            // Null if the reader is not an SpeReader; reads later would then fail.
            this.SpeReader_ = this.DataReader_ as SpeReader;
        }

        #endregion

        #region CrossSectionPostProcess_DoWork

        private void CrossSectionPostProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            DataRouter router = (DataRouter)e.Argument;
            this.cancellationTokenSource_ = new CancellationTokenSource();
            long totalFrames = this.FramesToStore - StartFrame;
            Task<DataProcessingResult> result = router.Start(this.cancellationTokenSource_.Token, totalFrames / this.Accumulations, true, 0);
            router.ProgressInfo.StorageProgress.ProgressUpdated += this.StorageProgressCrossSection;

            byte[] rowContainingData = new byte[FrameStride];
            long filePosition = (this.FrameStride * this.StartFrame) + dataOffset;

            for (long frameNumber = this.StartFrame; frameNumber < this.FramesToStore; frameNumber++)
            {
                long actualFrameNumber = frameNumber + 1; // Frame number always on base 1
                var workItem = DataWorkItem.Create(actualFrameNumber, router.Route.InputFormat, 1, false);
                this.SpeReader_.Read(rowContainingData, filePosition, this.FrameStride);
                CopySelectedRegion(rowContainingData, workItem);

                // Steps one frame at a time, since each frame is a separate work item.
                filePosition = (this.FrameStride * (frameNumber + 1)) + dataOffset; // always move by one to adjust for accumulation
                router.ProcessAsync(workItem);

                // Listen for cancel; the token stops the router, which still waits for the frames
                // not read.
                if (this.worker_.CancellationPending)
                {
                    e.Cancel = true;
                    this.cancellationTokenSource_.Cancel();
                    break;
                }
            }

            try
            {
                result.Wait();
            }
            catch (AggregateException exceptions)
            {
                exceptions.Flatten();
                exceptions.Handle(ex2 => ex2 is OperationCanceledException);
            }
            finally
            {
                if (result.IsCanceled || result.IsFaulted || result.Result == null || result.Result.Aborted)
                {
                    e.Cancel = true;
                }

                router.ProgressInfo.StorageProgress.ProgressUpdated -= this.StorageProgressCrossSection;
            }
        }

        /// <summary>
        /// Copies only the selected region from a whole frame into the work item, which holds the
        /// route's input format, then the bytes that follow the region data.
        /// </summary>
        private void CopySelectedRegion(byte[] rowContainingData, DataWorkItem workItem)
        {
            int size = PixelDataFormatInfo.Get(this.InDataType).Size;
            int rowOffset = 0;
            // Regions are stored one after another in a frame; this sums the binned sizes of those
            // before SelectedRoi, e.g. one 100x50 region with 2x1 binning at 2 bytes each gives
            // 5000.
            for (int count = 0; count < this.SelectedRoi; count++)
            {
                int sr = this.Regions[count].Width / this.Regions[count].XBinning;
                int er = this.Regions[count].Height / this.Regions[count].YBinning;
                rowOffset = rowOffset + (sr * er * size);
            }

            // Size of the first frame set, used as the source of the bytes that follow the region
            // data in a frame.
            int offset = this.SpeReader_.FrameSets[0].Size; // get the in-image offset here
            Buffer.BlockCopy(rowContainingData, rowOffset, workItem.Data, 0, workItem.RouteFormat.FrameFormat.Size);
            int remaining = workItem.RouteFormat.FrameFormat.Stride - workItem.RouteFormat.FrameFormat.Size;
            if (remaining > 0)
            {
                Buffer.BlockCopy(rowContainingData, offset, workItem.Data, workItem.RouteFormat.FrameFormat.Size, remaining);
            }
        }

        private void StorageProgressCrossSection(Object sender, ProgressUpdateEventArgs e)
        {
            // Counts every frame the router handled, stored or not, since a cross-section may
            // store fewer frames than it reads.
            long FramesCompleted = e.FramesNotStored + e.FramesStored + e.IntermediateFramesNotStored + e.IntermediateFramesStored;
            float percentCompleted = ((float)(FramesCompleted) / (float)this.FramesToStore) * 100;
            this.ProgressChangedHandler(percentCompleted);
        }

        #endregion


        #region Privates

        #region worker_

        private ActivationContextAwareBackgroundWorker worker_;

        #endregion

        #region SpeReader_

        private SpeReader SpeReader_;

        #endregion

        #region DataReader_

        /// <summary>
        /// This is cachebuffer with file view which avoids reading heavily 
        /// this buffers data serves good for single frame reading
        /// </summary>
        private DataReader DataReader_;

        #endregion

        #region cancellationTokenSource_

        /// <summary>
        /// Cancels the running data router
        /// </summary>
        internal CancellationTokenSource cancellationTokenSource_;

        #endregion

        #region dataOffset

        /// <summary>
        /// Byte offset of the first frame in the file
        /// </summary>
        private const long dataOffset = 4100;

        #endregion

        #endregion
    }
    #endregion
}
