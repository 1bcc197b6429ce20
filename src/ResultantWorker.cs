/*
 * Writes frames routed to this worker either into a file or into one growing in-memory work item,
 * using a background consumer. BeginTask first prepares the workspace, creating the file and
 * writer when a file name and tracking metadata are set. It then starts a long-running task that
 * drains a blocking queue filled through QueueItem, and CompleteQueueing lets that loop end once
 * the queue is empty. Save handles each queued frame range: it writes or copies the frames that
 * are kept, feeds component tracking and recycles work items whose data is no longer needed. When
 * the loop ends, even by exception, progress is marked complete and the workspace is torn down,
 * which keeps, deletes or uploads the file, or trims the in-memory item to the frames actually
 * stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using TorleTo.DataAcquisition;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Threading;

namespace TorleTo.DataProcessing
{
    class ResultantWorker : DataWorkerAsync
    {
        /// <summary>
        /// Matches a path that starts with a drive letter and colon, such as "D:\data"; only such
        /// paths are checked with DriveInfo.
        /// </summary>
        const string drivePattern_ = @"^[a-zA-Z]:";
        /// <summary>
        /// An inclusive frame range of one work item, so a single item can be queued and saved in
        /// several chunks.
        /// </summary>
        private struct ResultWorkItem
        {
            internal int firstFrame;
            internal int lastFrame;
            internal DataWorkItem workItem;

            internal ResultWorkItem(DataWorkItem work, int first, int last)
            {
                this.workItem = work;
                this.firstFrame = first;
                this.lastFrame = last;
            }
        }

        /// <summary>
        /// Hand-off between callers of QueueItem and the consumer task; StartWorker creates it and
        /// the task sets it to null when it ends, so items can only be queued while a task runs.
        /// </summary>
        BlockingCollection<ResultWorkItem> resultItemCollection_;
        /// <summary>
        /// Guards timeStampOrigin_ and its hand-off to the writer, since the origin may be set
        /// while the consumer thread is running.
        /// </summary>
        private object timeStamplock_ = new object();

        /// <summary>
        /// Non-null only between CreateFile and teardown; whether it is set decides if Save writes
        /// to disk or keeps frames in memory.
        /// </summary>
        private DataWriter DataWriter_;
        private MonotonicDetector componentTracking_;
        /// <summary>
        /// True when the target directory is remote and a temporary file name is given; data is
        /// then written to TempFileName and uploaded to FileName afterwards.
        /// </summary>
        private bool uploadToNetwork_;
        private EventHandler<EditSpeXmlEventArgs> editSpeXml_;

        private DateTimeOffset timeStampOrigin_ = DateTimeOffset.MinValue;
        private MetaDataTrackingComponents metaDataTrackingComponents_;
        private TorleTo.DataStorage.Metadata.Update RegsDelegate_;
        private string inputFileName_ = string.Empty;
        private bool isRawFileWorker_;
        /// <summary>
        /// In disk mode this is the last work item that had a frame written, and it is kept instead
        /// of recycled; in memory mode it is the item that accumulates the copied frames.
        /// </summary>
        private DataWorkItem finalWorkItem_;
        /// <summary>
        /// Number of frames copied into finalWorkItem_ in memory mode, which is also the slot the
        /// next copy goes to.
        /// </summary>
        private int memoryFrames_;

        /// <summary>
        /// Call only after BeginTask and before CompleteQueueing; the range is inclusive, so first
        /// 0 and last 3 saves four frames.
        /// </summary>
        internal void QueueItem(DataWorkItem workItem, int firstFrameIndex, int lastFrameIndex)
        {
            resultItemCollection_.Add(new ResultWorkItem(workItem, firstFrameIndex, lastFrameIndex));
        }

        internal void CompleteQueueing()
        {
            // Lets the consumer loop in StartWorker finish once the remaining items are saved,
            // which then triggers teardown.
            resultItemCollection_.CompleteAdding();
        }

        public event EventHandler<EditSpeXmlEventArgs> EditSpeXml
        {
            add
            {
                // Lock-free add: combines the handler with the current list and swaps the result
                // in only if no other thread changed the field in the meantime, retrying with the
                // newer list otherwise.
                EventHandler<EditSpeXmlEventArgs> comparand, nextComparand;
                comparand = this.editSpeXml_;
                do
                {
                    nextComparand = comparand;
                    EventHandler<EditSpeXmlEventArgs> work = (EventHandler<EditSpeXmlEventArgs>)Delegate.Combine(nextComparand, value);
                    comparand = Interlocked.CompareExchange<EventHandler<EditSpeXmlEventArgs>>(ref this.editSpeXml_, work, nextComparand);
                } while (comparand != nextComparand);
            }
            remove
            {
                // Same compare-and-swap retry loop as add, removing the handler instead.
                EventHandler<EditSpeXmlEventArgs> comparand, nextComparand;
                comparand = this.editSpeXml_;
                do
                {
                    nextComparand = comparand;
                    EventHandler<EditSpeXmlEventArgs> work = (EventHandler<EditSpeXmlEventArgs>)Delegate.Remove(nextComparand, value);
                    comparand = Interlocked.CompareExchange<EventHandler<EditSpeXmlEventArgs>>(ref this.editSpeXml_, work, nextComparand);
                } while (comparand != nextComparand);
            }
        }

        public ResultantWorker(DataRouter router, TorleTo.DataStorage.Metadata.Update regsDelegate, string name)
            : base(router, name)
        {
            RegsDelegate_ = regsDelegate;
            // Only a worker named exactly "RawFileWorker" gets raw behavior: it keeps nothing in
            // memory, recycles each item after its last frame and refuses FinalWorkItem.
            if (name == "RawFileWorker")
                isRawFileWorker_ = true;
            ProgressUploader = new NetworkUploader();
        }

        public string FileName
        {
            get;
            set;
        }

        public string TempFileName
        {
            get;
            set;
        }

        public int Width
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }
        public ImageOrientation Orientation
        {
            get;
            set;
        }
        public bool IsRelevant { get; set; }
        public long FrameToStore { get; set; }
        public string ReadInputFilename
        {
            get { return inputFileName_; }
            set { inputFileName_ = value; }
        }

        public DateTimeOffset TimeStampOrigin
        {
            get
            {
                lock (timeStamplock_)
                {
                    return timeStampOrigin_;
                }
            }
            set
            {
                lock (timeStamplock_)
                {
                    timeStampOrigin_ = value;
                    // Pushes the new origin to a writer that already exists; CreateFile applies
                    // the stored origin to writers created later.
                    if (DataWriter_ != null)
                    {
                        // EqualsExact also compares the offset, so the same instant with a
                        // different offset is still pushed.
                        if (!DataWriter_.TimeStampOrigin.EqualsExact(value))
                            DataWriter_.TimeStampOrigin = value;
                    }
                }
            }
        }

        private bool IsNetworkDrive(string path)
        {
            // A local drive path does not return here; it falls through to the URI check below.
            if (Regex.IsMatch(path, drivePattern_))
            {
                var drive = new DriveInfo(path);
                if (drive.DriveType.Equals(DriveType.Network))
                    return true;
            }

            // A UNC path such as "\\server\share" gives host "server", which counts as remote
            // unless it is loopback or this machine's name; a relative path makes the Uri
            // constructor throw.
            Uri uri = new Uri(path);
            return !uri.IsLoopback && uri.Host != Dns.GetHostName();
        }

        /// <summary>
        /// Must be called before BeginTask; without tracking components OnPrepareWorkSpace creates
        /// no file and frames are kept in memory.
        /// </summary>
        public void SetMetaDataTrackingComponents(MetaDataTrackingComponents metaDataTrackingComponents)
        {
            if (metaDataTrackingComponents == null)
                throw new ArgumentNullException("AcquisitionOutputFileInfoImpl::SetMetaDataTrackingComponents");
            metaDataTrackingComponents_ = metaDataTrackingComponents;
        }

        /// <summary>
        /// Callback handed to the file structure; it re-raises edit requests through EditSpeXml
        /// with this worker as sender, reading the field once so a concurrent removal cannot null
        /// it between the check and the call.
        /// </summary>
        private void OnFileManagerEditSpeXml(object sender, EditSpeXmlEventArgs e)
        {
            EventHandler<EditSpeXmlEventArgs> temp = this.editSpeXml_;
            if (temp != null)
            {
                temp(this, e);
            }
        }

        /// <summary>
        /// Opens the output exclusively, truncating any existing file, and builds the frame
        /// description the SPE writer needs. path is the directory of FileName, while filename may
        /// be the temporary file.
        /// </summary>
        private void CreateFile(string path, string filename)
        {
            FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);

            if (uploadToNetwork_)
            {
                File.SetAttributes(filename, FileAttributes.Hidden);
            }

            DataFileStruct fileStruct = new DataFileStruct(FileType.Created, path, filename, Path.GetFileName(filename), this.InputFormat.FrameFormat.PixelFormat,
                uploadToNetwork_, RegsDelegate_, OnFileManagerEditSpeXml);

            FrameInfo info;
            info = new FrameInfo();

            PixelDataFormat pixelDataFormat = this.InputFormat.FrameFormat.PixelFormat;

            pixelDataFormat.Get();

            List<RegionDataFormat> list = GetRegionDataFormat(pixelDataFormat);
            FrameDataFormat frameDataFormat = new FrameDataFormat(list, this.InputFormat.FrameFormat.Stride);

            // Sensor regions take precedence; the per-region formats are stored only when no
            // sensor format is known.
            if (InputFormat.SensorFormat != null)
                info.RegionsOfInterest = InputFormat.SensorFormat.Regions;
            else info.RegionFormats = list;

            info.Size = frameDataFormat.Size;
            info.Stride = frameDataFormat.Stride;
            info.ReadoutStride = frameDataFormat.Stride;

            info.Count = FrameToStore;

            //Since width and height may be empty so Get Width and Height width and Height
            //may be empty when only regions are present.
            int width = 0;
            int height = 0;
            int yStart = 0;
            List<RegionOfInterest> list1 = new List<RegionOfInterest>();
            // Regions are stacked at x 0 with the running height total as y start, e.g. heights 20
            // and 10 give starts 0 and 20, so one bounding box spans all of them.
            foreach (var region in list)
            {
                list1.Add(new RegionOfInterest(0, region.Width, 1, yStart, region.Height, 1));
                yStart += region.Height;
            }
            GetWidthHeight(new RegionOfInterestCollection(list1), out width, out height);
            info.LegacySize.Width = width;
            info.LegacySize.Height = height;

            // Use the data dimensions of the sensor, not the frame format dimensions of the data set.
            //
            if (InputFormat.SensorFormat != null)
            {
                info.CCDInformation.Orientation = InputFormat.SensorFormat.Orientation;
                info.CCDInformation.Width = InputFormat.SensorFormat.SensorWidth;
                info.CCDInformation.Height = InputFormat.SensorFormat.SensorHeight;
            }
            else
            {
                info.CCDInformation.Width = Width;
                info.CCDInformation.Height = Height;
                info.CCDInformation.Orientation = Orientation;
            }

            info.PixelFormat = pixelDataFormat;
            info.TimeStamps = metaDataTrackingComponents_.ListOfTimeStamps;

            info.Tracking.BitDepth = metaDataTrackingComponents_.FrameTracking.BitDepth;
            info.Tracking.Enabled = metaDataTrackingComponents_.FrameTracking.Enabled;
            info.GateTrackingComponents = metaDataTrackingComponents_.ListOfGateTracking;
            info.ModulationTrackingComponents = metaDataTrackingComponents_.ListOfModulationTracking;

            // Cleared first so a file without tracking does not reuse the detector from an earlier
            // run.
            componentTracking_ = null;
            if (info.IsTrackingEnable)
            {
                componentTracking_ = new MonotonicDetector(info.GetTrackingComponenets());
            }

            // An empty input name means a fresh file; otherwise the XML of the existing SPE file
            // seeds the new one.
            if (inputFileName_ == string.Empty) // Acquisition Spe Writer Case
                DataWriter_ = new SpeWriter(stream, info, fileStruct, XmlConvert.ToSingle("3.0"), componentTracking_); // writer that creates a new file
            else    //Filter Spe Writer Case
            {
                SpeReader speReader_ = new SpeReader(inputFileName_);


                // Only the first sensor's Id is copied.
                if (speReader_.SensorInformations.Count > 0)
                {
                    info.CCDInformation.Id = speReader_.SensorInformations[0].Id;
                }

                DataWriter_ = (new SpeWriter(stream, speReader_.SpeDocument.GetXmlDocument(), info, fileStruct, componentTracking_));
                // The reader is closed right after the writer is built from its XML.
                speReader_.Close();

            }
            // Needed because the TimeStampOrigin setter only updates a writer that already exists.
            DataWriter_.TimeStampOrigin = TimeStampOrigin;
        }

        /// <summary>
        /// Rebuilds each input region's format with the given pixel format, keeping width, height
        /// and order.
        /// </summary>
        List<RegionDataFormat> GetRegionDataFormat(PixelDataFormat pixelDataFormat)
        {
            List<RegionDataFormat> list = new List<RegionDataFormat>();
            RegionDataFormat first;

            foreach (RegionDataFormat region in this.InputFormat.FrameFormat.RegionFormats)
            {
                first = new RegionDataFormat(pixelDataFormat, region.Width, region.Height);
                list.Add(first);
            }
            return list;
        }

        /// <summary>
        /// Runs only when teardown keeps the file; the upload is performed and then completed in
        /// sequence.
        /// </summary>
        private void UploadFileToNetwork()
        {
            if (uploadToNetwork_)
            {
                ProgressUploader.PerformNetworkUpload(true);
                ProgressUploader.CompleteNetworkUpload();
            }
        }

        /// <summary>
        /// Both outputs stay 0 when the bounding box is not filled, and that 0 then becomes the
        /// legacy size.
        /// </summary>
        private void GetWidthHeight(RegionOfInterestCollection regionCollection, out int width, out int height)
        {
            width = height = 0;
            RegionsOfInterestBoundingBox regionsOfInterestBoundingBox =
                new RegionsOfInterestBoundingBox(regionCollection, RegionsOfInterestPacking.Horizontal, ImageOrientation.Unknown);

            //Filled state indicates whether the allocation happens properly
            if (regionsOfInterestBoundingBox.IsFilled)
            {
                width = regionsOfInterestBoundingBox.DataWidth;
                height = regionsOfInterestBoundingBox.DataHeight;
            }
        }

        /// <summary>
        /// In memory mode this holds exactly the stored frames after teardown trims it.
        /// </summary>
        public DataWorkItem FinalWorkItem
        {
            get
            {
                if (isRawFileWorker_)
                    throw new InvalidOperationException("The Raw File Worker Does Not Support Final Work Items!");
                return finalWorkItem_;
            }
        }

        public void ClearFinalItem()
        {
            finalWorkItem_ = null;
        }

        /// <summary>
        /// Handles one queued range on the consumer thread, counting progress before any frame is
        /// written. It then decides what can be recycled: in memory mode and for the raw worker an
        /// item is recycled once its last frame is handled, while in disk mode the newest written
        /// item is kept as final and the one it replaces is recycled.
        /// </summary>
        void Save(ResultWorkItem resultItem)
        {
            if (this.RouteProgress.ProcessCount(resultItem.workItem, true, false, resultItem.firstFrame, resultItem.lastFrame))
            {
                this.RouteProgress.RaiseProgressUpdated();
            }

            // Captured before the loop so the previous final item can still be recycled after
            // finalWorkItem_ is replaced.
            var localFinalWorkItem = finalWorkItem_;

            bool somethingWasStored = false;

            for (int frame = resultItem.firstFrame;
                       frame <= resultItem.lastFrame;
                       frame++)
            {
                // Intermediate frames are only kept when they lie within the
                // range requested by a SaveIntermediateSupplement.
                bool saveScanImage = false;
                // Without the supplement only non-intermediate frames are kept; the supplement's
                // bounds are inclusive.
                SaveIntermediateSupplement saveIntermediateSupp = resultItem.workItem.TryGetSupplement<SaveIntermediateSupplement>();
                if (saveIntermediateSupp != null)
                {
                    if (frame >= saveIntermediateSupp.StartingFrameIndex && frame <= saveIntermediateSupp.EndingFrameIndex)
                    {
                        saveScanImage = true;
                    }
                }

                if (!resultItem.workItem.IsIntermediateFrame(frame) || saveScanImage)
                {
                    if (DataWriter_ != null) // we are saving to disk
                    {
                        // Writes one frame whose bytes start at frame times stride, e.g. frame 2
                        // with stride 4096 starts at byte 8192.
                        DataWriter_.Write(resultItem.workItem.Data, frame * resultItem.workItem.RouteFormat.FrameFormat.Stride,
                            resultItem.workItem.RouteFormat.FrameFormat.Stride, 1);
                        ProcessComponentTracking(resultItem.workItem, frame);
                        // Only the first written frame of a new item changes the final item; later
                        // frames of the same item leave somethingWasStored false.
                        if (finalWorkItem_ != resultItem.workItem)
                        {
                            finalWorkItem_ = resultItem.workItem;
                            somethingWasStored = true;
                        }
                    }
                    else // we are storing needed frames in memory
                    {
                        if (!isRawFileWorker_)
                        {
                            if (finalWorkItem_ == null)
                            {
                                // Created on first use with room for the route's expected frame
                                // count.
                                finalWorkItem_ = DataWorkItem.Create(1, resultItem.workItem.RouteFormat, (int)RouteProgress.ExpectedFrames);
                            }

                            // When intermediates are deterministic no growth happens here.
                            // Example: with ExpectedFrames 10, the eleventh frame finds all 10
                            // slots full and grows the item to 20.
                            if (!dataRouter_.IsIntermediateDeterministic && memoryFrames_ == finalWorkItem_.Frames)
                            {
                                // Grow by the expected frame count; the item is trimmed to the stored frames on tear down.
                                finalWorkItem_.ChangeFrames(finalWorkItem_.Frames + (int)RouteProgress.ExpectedFrames);
                            }
                            // Copies one frame into slot memoryFrames_, so frames are packed
                            // without gaps whatever their source index.
                            Buffer.BlockCopy(resultItem.workItem.Data, frame * resultItem.workItem.RouteFormat.FrameFormat.Stride, finalWorkItem_.Data, memoryFrames_ * resultItem.workItem.RouteFormat.FrameFormat.Stride, resultItem.workItem.RouteFormat.FrameFormat.Stride);
                            memoryFrames_++;
                        }
                    }
                }
            }  // end for (frame...)

            if (DataWriter_ == null)  // Not saving to disk, so recycle once the last frame of this item has been handled.
            {
                // Frames - 1 is the last frame index, so an item split into several ranges is
                // recycled only after its final range.
                if (resultItem.lastFrame == resultItem.workItem.Frames - 1)
                {
                    resultItem.workItem.Recycle();
                }
            }
            else // we are saving to disk.
            {
                if (isRawFileWorker_)
                {
                    if (resultItem.lastFrame == resultItem.workItem.Frames - 1)
                    {
                        resultItem.workItem.Recycle();
                    }
                }
                else
                {
                    // Example: item A with frames 0 to 3 is queued as 0-1 and 2-3. The first range
                    // makes A final and recycles the earlier final item; the second finds A
                    // already final, so A is kept even though its last frame was reached.
                    if (somethingWasStored)  // the new item replaced the prior final item, so recycle the prior one.
                    {  
                        if (localFinalWorkItem != null)
                        {
                            localFinalWorkItem.Recycle();
                        }
                    }
                    else // nothing new was stored, so we do not recycle the prior item.
                    {
                        // Recycle the work item once its last frame is handled, unless it is the final work item.
                        if (resultItem.lastFrame == resultItem.workItem.Frames - 1 && resultItem.workItem != finalWorkItem_)
                        {
                            resultItem.workItem.Recycle();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the output file, ignoring I/O and access errors, so a locked or protected file
        /// stays in place without an exception.
        /// </summary>
        internal void DeleteFile()
        {
            try
            {
                if (File.Exists(FileName))
                    File.Delete(FileName);
            }
            catch (System.IO.IOException)
            {
                // Do nothing but do not proceed any further.
            }
            catch (System.UnauthorizedAccessException)
            {
                // Do nothing but do not proceed any further.
            }
        }

        /// <summary>
        /// Runs when the consumer loop ends. With a writer, a zero result from
        /// TearDownDataWorkSpace discards the output (the temporary file in upload mode, otherwise
        /// FileName), and any other result keeps it and uploads it in upload mode. Without a
        /// writer, the in-memory final item is trimmed to the stored frames.
        /// </summary>
        internal void OnTearDownWorkspace()
        {
            inputFileName_ = string.Empty;
            componentTracking_ = null;
            if (DataWriter_ != null)
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture; 
                try
                {
                    // Teardown runs under the invariant culture, and the finally block restores
                    // the caller's culture.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                    if (DataWriter_.TearDownDataWorkSpace() == 0)
                    {
                        if (uploadToNetwork_)
                        {
                            if (File.Exists(TempFileName))
                                File.Delete(TempFileName);
                            // Completes the upload session even though the temporary file was
                            // deleted and nothing was uploaded.
                            ProgressUploader.CompleteNetworkUpload();
                        }
                        else
                        {
                            if (File.Exists(FileName))
                                File.Delete(FileName);
                        }
                    }
                    else  // DataWriter_.TearDownDataWorkSpace() != 0
                    {
                        UploadFileToNetwork();
                    }
                }
                finally
                {
                    // Cleared even if teardown throws, so a later run does not start with a stale
                    // writer.
                    DataWriter_ = null;
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
            else // if (DataWriter_ == null)
            {
                // Shrinks an over-allocated item, e.g. 20 slots after growth with 13 frames stored
                // becomes 13.
                if (finalWorkItem_ != null && finalWorkItem_.Frames != memoryFrames_)
                {
                    finalWorkItem_.ChangeFrames(memoryFrames_);
                }
            }
        }

        public NetworkUploader ProgressUploader { get; private set; }

        /// <summary>
        /// Resets per-run state. When tracking components are set and FileName is non-empty, it
        /// chooses between writing directly and staging in a temporary file for upload, creates
        /// that file and prepares the writer.
        /// </summary>
        internal void OnPrepareWorkSpace()
        {
            finalWorkItem_ = null;
            memoryFrames_ = 0;

            if (metaDataTrackingComponents_ != null)
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture; 
                try
                {
                    if (!string.IsNullOrEmpty(FileName))
                    {
                        string path = System.IO.Path.GetDirectoryName(FileName);
                        // Needs both a non-empty TempFileName and a remote directory; if either is
                        // missing, data goes straight to FileName.
                        uploadToNetwork_ = ((TempFileName != null) && (TempFileName != string.Empty) && IsNetworkDrive(path));

                        string localFilename = uploadToNetwork_ ? TempFileName : FileName;

                        if (uploadToNetwork_)
                        {
                            ProgressUploader.PrepareForNetworkUpload(new List<string> { TempFileName }, new List<string> { FileName }, true);
                        }

                        CreateFile(path, localFilename);
                    }

                    if (DataWriter_ != null)
                    {
                        DataWriter_.PrepareDataWorkSpace();
                    }
                }

                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        /// <summary>
        /// Returns the SPE file name and its XML backup path, or null when there is no SPE writer
        /// or it reports no backup; there is a writer only before teardown.
        /// </summary>
        public Tuple<string,string> GetBackupSpePaths()
        {
            var spe = DataWriter_ as SpeWriter;
            if (spe != null)
            {
                var XmlSpeBackup = spe.GetBackupSpeXmlPath();
                if (XmlSpeBackup != string.Empty)
                {
                    return Tuple.Create(spe.FileName, XmlSpeBackup);
                }
            }

            return null;
        }

        /// <summary>
        /// Called for each frame written to disk; with no detector (tracking disabled) it does
        /// nothing.
        /// </summary>
        private void ProcessComponentTracking(DataWorkItem item, int frameIndex)
        {
            // Frames carrying a cross-section supplement are not tracked.
            FrameCrossSectionSupplement frameXsec = item.TryGetSupplement<FrameCrossSectionSupplement>();
            if (frameXsec != null)
            {
                return;
            }

            if (componentTracking_ != null)
            {
                componentTracking_.ProcessComponentTracking(item.Data, frameIndex, item.RouteFormat.FrameFormat.Stride);
            }
        }

        /// <summary>
        /// The consumer blocks on the queue until CompleteQueueing is called and the queue is
        /// empty. The finally block runs even when Save throws, so progress is marked complete and
        /// the file is closed in every case.
        /// </summary>
        Task StartWorker()
        {
            resultItemCollection_ = new BlockingCollection<ResultWorkItem>();

            var work = new ActivationContextAwareAction(() =>
            {
                try
                {
                    foreach (ResultWorkItem item in resultItemCollection_.GetConsumingEnumerable())
                    {
                        Save(item);
                    }
                }
                finally
                {
                    this.routeProgress_.Completed = true;
                    // seriously make sure this is terminated no matter what.
                    // the goal is to allow FILE CLOSE if nothing else.
                    //
                    System.Diagnostics.Debug.Print(this.Name + ".Save()");
                    OnTearDownWorkspace();
                    resultItemCollection_ = null;
                }
            });

            // LongRunning hints a dedicated thread for a loop that blocks for the whole run;
            // AttachedToParent makes an enclosing parent task wait for it.
            Task task = Task.Factory.StartNew(work.Execute, CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.AttachedToParent, TaskScheduler.Default);
            return task;
        }

        /// <summary>
        /// Order matters: the workspace and file are prepared before progress expectations are set
        /// and the consumer starts, and items should be queued only after this returns.
        /// </summary>
        internal Task BeginTask(long expectedFrames, long expectedDiscards = 0, bool storeDiscards = false)
        {
            OnPrepareWorkSpace();

            routeProgress_.ExpectedFrames = expectedFrames;
            routeProgress_.ExpectedDiscards = expectedDiscards;
            routeProgress_.StoreDiscards = storeDiscards;

            return StartWorker();
        }
    }
}
