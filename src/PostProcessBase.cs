/*
 * Runs one post-processing step that reads an input file and routes its frames through a pipeline
 * of workers. Setting the input file validates it, reads its header information, initializes the
 * validator and calls OnInit. TryIt runs a synchronous preview that starts at TryFrame, writes no
 * file and returns the resulting work item. DoIt starts an asynchronous run that writes the output
 * file, and its end is reported through the input processor's completion handler. A state value
 * guarded by a lock allows a new run only from Ready, CompletedPostProcess or CancelDone.
 * Subclasses add their workers in OnLoad and supply OnValidate and OnCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    public abstract class PostProcessBase
    {
        #region ontherstuff
        public const string DataExtract = "DataExtraction";
        #endregion

        #region publicvaribles, setterchecks done here, others inside signed properties.
        public string Name { get; private set; }

        /// <summary>
        /// Any failure, whether in validation or in reading the file, is rethrown as an
        /// ArgumentException that keeps the inner exception and appends the file name to the
        /// message.
        /// </summary>
        public string InputFileToRead
        {
            get
            {
                return FileValidator_.InputFileName;
            }
            set
            {
                try
                {
                    // The name is stored only after validation passes, and before the file is
                    // read; if reading then fails, the new name stays stored.
                    FileValidator_.ValidateInputFile(value);
                    FileValidator_.InputFileName = value;
                    inputFilePostProcess_.FileName = value;
                    ValidatorInitialization();
                }
                catch(Exception e)
                {
                    throw new System.ArgumentException(e.Message + " " + value,e);
                }
            }
        }

        /// <summary>
        /// ReadFile reads through the input processor's file name, so that name must already be
        /// set. The sensor info is built from the file's active area height, width and orientation,
        /// and the validator receives the regions and orientation that were just read.
        /// </summary>
        private void ValidatorInitialization()
        {

            ReadFile();
            CCDInfo ccdInfo = new CCDInfo(inputFilePostProcess_.ReadFileInfo.ActiveAreaHeight,
            inputFilePostProcess_.ReadFileInfo.ActiveAreaWidth, inputFilePostProcess_.ReadFileInfo.Orientation, 0);
            Validator_.Initialization(inputRegions_, inputOrientation_, ccdInfo);
            OnInit();
        }

        /// <summary>
        /// Unlike the input file, setting the output file only validates and stores the name; it
        /// reads nothing.
        /// </summary>
        public string OutputFileToWrite
        {
            get
            {
                return FileValidator_.OutputFileName;
            }
            set
            {
                try
                {
                    FileValidator_.ValidateOutPutFile(value);
                    FileValidator_.OutputFileName = value;
                    outputFilePostProcess_.FileName = value;
                }
                catch(Exception e)
                {
                    throw new System.ArgumentException(e.Message + " " + value, e);
                }
            }
        }

        /// <summary>
        /// Frame index TryIt starts from; it is copied into startAt_ on each preview.
        /// </summary>
        public long TryFrame { get; set; }

        /// <summary>
        /// Reads and writes go through _syncState so that CancelIt, IsValidState and the completion
        /// handler see a consistent value across threads.
        /// </summary>
        public PostProcessingState PostProcessState
        {
            get
            {
                lock (_syncState)
                {
                    return PostProcessState_;
                }
            }
            private set
            {
                lock (_syncState)
                {
                    PostProcessState_ = value;
                }
            }
        }
        #endregion
           
        #region events

        public event System.ComponentModel.AsyncCompletedEventHandler PostProcessCompletedEvent;

        public event EventHandler<EditSpeXmlEventArgs> EditSpeXml;

        /// <summary>
        /// Handlers are attached directly to the input processor's progress event; this class never
        /// raises it itself.
        /// </summary>
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged
        {
            add { inputFilePostProcess_.PostProcessProgressUpdate += value; }
            remove { inputFilePostProcess_.PostProcessProgressUpdate -= value; }
        }
        #endregion

        #region vars
        private PostProcessingState PostProcessState_;
        internal PostProcessEngine PostProcessEngine_;
        internal OutputFilePostProcess outputFilePostProcess_ = new OutputFilePostProcess(); 
        protected InputFilePostProcess inputFilePostProcess_ = new InputFilePostProcess();
        private readonly object _syncState = new object();
        /// <summary>
        /// Serializes CancelIt calls, separately from the lock that guards the state.
        /// </summary>
        private object cancelSync_ = new object();
        internal FileValidator FileValidator_ = new FileValidator();
        protected long startAt_;
        protected long framesToStore_;
        protected long accumulations_ = 1;
        protected TorleTo.DataStorage.FileInfo ReadFileInfo_;
        protected string readInputFilename_;
        protected bool rotate_;
        protected MetaDataTrackingComponents metaDataTrackingComponents_;
        protected ProcessValidatorBase Validator_;
        protected RegionOfInterestCollection inputRegions_;
        protected RegionOfInterestCollection outputRegions_;
        protected ImageOrientation inputOrientation_;
        protected ImageOrientation outputOrientation_;
        protected RegionOfInterestCollection Regions_;

        #endregion

        #region Constructor
        /// <summary>
        /// The engine shares the two file processors created with this instance. The completion
        /// handler is wired only once, here, so each run reports its end through it.
        /// </summary>
        internal PostProcessBase(string name)
        {
            Name = name;
            PostProcessState_ = PostProcessingState.Ready;
            PostProcessEngine_ = new PostProcessEngine(inputFilePostProcess_, outputFilePostProcess_);
            inputFilePostProcess_.PostProcessCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(inputFilePostProcess__RunWorkerCompleted);
            outputFilePostProcess_.EditSpeXml += new System.EventHandler<EditSpeXmlEventArgs>(OnOutputFilePostProcessEditSpeXml);
        }
        #endregion

        #region Events
        /// <summary>
        /// Order matters: the subclass's OnCompleted runs first, then the state becomes
        /// CompletedPostProcess and subscribers are notified. After a DoIt those subscribers
        /// include the output processor. A cancelled run then has its state moved to CancelDone and
        /// its output file deleted. DoIt also calls this handler directly when loading fails.
        /// </summary>
        private void inputFilePostProcess__RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
        {
            OnCompleted(this, args);
            PostProcessState = PostProcessingState.CompletedPostProcess;
            if (PostProcessCompletedEvent != null)
            {
                PostProcessCompletedEvent(this, args);
            }

            if (args.Cancelled)
            {
                HandleCancel();
            }
            outputFilePostProcess_.CloseInputFile();
        }

        /// <summary>
        /// Re-raises the output side's event with this object as the sender.
        /// </summary>
        protected void OnOutputFilePostProcessEditSpeXml(object sender, EditSpeXmlEventArgs e)
        {
            EventHandler<EditSpeXmlEventArgs> handler = EditSpeXml;
            if (handler != null) handler(this, e);
        }

        protected abstract void OnCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e);

        private void ProcessCompleted(System.ComponentModel.RunWorkerCompletedEventArgs args)
        {
            if (args.Error != null)
            {
            }
        }
        #endregion

        #region methods


        /// <summary>
        /// Rereads the input file info and then validates. Any exception becomes an invalid result
        /// with Errors.ApplicationException and Warnings.None, so this method does not throw.
        /// </summary>
        public ValidationResults Validate()
        {
            try
            {
                ReadInputFileInfo(InputFileToRead);
                return OnValidate(false);
            }
            catch (Exception)
            {
                return new ValidationResults(false, Errors.ApplicationException, Warnings.None);
            }

        }

        /// <summary>
        /// DoItOrTryIt is true when called from DoIt and false when called from TryIt or Validate.
        /// </summary>
        protected abstract ValidationResults OnValidate(bool DoItOrTryIt);

        public RegionOfInterestCollection Regions{get {return inputFilePostProcess_.Regions;}}



        /// <summary>
        /// Returns null when validation fails with an error, when a run is already active, when the
        /// preview is cancelled, or when any exception other than ArgumentException occurs.
        /// </summary>
        public virtual DataWorkItem TryIt()
        {
            if (string.IsNullOrEmpty(InputFileToRead))
                throw new ArgumentNullException("PostProcess input file name ");
            
            startAt_ = TryFrame;
   
            ReadInputFileInfo(InputFileToRead);

            ValidationResults validResult = OnValidate(false);
            // An invalid result whose FailedError is Errors.None does not stop the preview.
            if (!validResult.IsValid)
                if (validResult.FailedError != Errors.None)
                    return null;

            DataWorkItem dataWorkItem = null;

            if (!IsValidState())
                return null;

            PostProcessState = PostProcessingState.BusyTryIt;
            try
            {
                // Passing false gives the result worker an empty file name, so the preview stores
                // nothing on disk.
                LoadPostProcess(false);
                dataWorkItem = PostProcessEngine_.RunPostProcessSync(startAt_);

                // If CancelIt marked the preview as Cancel while it ran, the result is discarded.
                if (PostProcessState == PostProcessingState.Cancel)
                {
                    PostProcessState = PostProcessingState.CancelDone;
                    dataWorkItem = null;
                }
            }
            catch (ArgumentException e)
            {
                PostProcessState = PostProcessingState.CompletedPostProcess;
                throw e;
            }
            catch (Exception)
            {
                dataWorkItem = null;
            }

            PostProcessState = PostProcessingState.CompletedPostProcess;
            return dataWorkItem;
        }



        /// <summary>
        /// Extra data that a subclass fills in during OnLoad; the software binning step stores its
        /// binning values here.
        /// </summary>
        protected internal Dictionary<string, object> DataModified { get; set; }

        /// <summary>
        /// Returns true once the asynchronous run has started, not when it has finished; the end is
        /// signalled through PostProcessCompletedEvent. Both file names are required.
        /// </summary>
        public virtual bool DoIt()
        {
            if (string.IsNullOrEmpty(InputFileToRead))
                throw new ArgumentNullException("PostProcess input file name ");
            if (string.IsNullOrEmpty(OutputFileToWrite))
                throw new ArgumentNullException("PostProcess output file name ");

                ReadInputFileInfo(InputFileToRead);
           
                ValidationResults validResult = OnValidate(true);
                if (!validResult.IsValid)
                    if (validResult.FailedError != Errors.None)
                        return false;

                if (!IsValidState())
                {
                    return false;
                }

                PostProcessState = PostProcessingState.BusyDoIt;

            // Removed before it is added, so repeated runs notify the output file once.
            PostProcessCompletedEvent -= new System.ComponentModel.AsyncCompletedEventHandler(outputFilePostProcess_.PostProcessCompletedEvent);
            PostProcessCompletedEvent += new System.ComponentModel.AsyncCompletedEventHandler(outputFilePostProcess_.PostProcessCompletedEvent); 
            try
            {
                // A load failure is reported as a cancelled completion that carries the error. The
                // state therefore ends as CancelDone, any existing output file is deleted, and the
                // method returns false.
                LoadPostProcess(true);
            }
            catch(Exception e)
            {
                RunWorkerCompletedEventArgs args = new RunWorkerCompletedEventArgs(null,e,true);
                inputFilePostProcess__RunWorkerCompleted(this, args);
                return false;
            }
                PostProcessEngine_.RunPostProcessAsync();
            
            return true;
        }




        /// <summary>
        /// Only a busy run can be cancelled. If the input processor reports that it is no longer
        /// busy or is already cancelled, a preview is marked Cancel so that TryIt drops its result,
        /// while a DoIt run reports that nothing was cancelled.
        /// </summary>
        public bool CancelIt()
        {
            const bool Cancelled = true;
            const bool NotCancelled = false;

            bool monitorLocked = false;
            try
            {
                // The ref flag ensures that the monitor is released only if it was actually
                // acquired.
                Monitor.Enter(cancelSync_, ref monitorLocked);
                if (PostProcessState == PostProcessingState.BusyDoIt || PostProcessState == PostProcessingState.BusyTryIt)
                {
                    if (inputFilePostProcess_.NotBusyOrCancelled())
                    {
                        if (PostProcessState == PostProcessingState.BusyTryIt)
                        {
                            PostProcessState = PostProcessingState.Cancel;
                            return Cancelled;
                        }
                        else return NotCancelled;
                    }

                    inputFilePostProcess_.CancelPostProcess();
                    // The run's completion moves the state on to CancelDone once its worker has
                    // stopped, so no new run starts before that.
                    PostProcessState = PostProcessingState.CancelRequest;
                    return Cancelled;
                }

                return NotCancelled;
            }
            finally
            {
                if (monitorLocked)
                {
                    Monitor.Exit(cancelSync_);
                }
            }
        }

        public void ClearWorkPlace()
        {
            outputFilePostProcess_.CloseInputFile();
            inputFilePostProcess_.CloseInputFile();
        }

        /// <summary>
        /// Always leaves the state at CancelDone, and deletes the output file if it exists so that
        /// no partial output remains.
        /// </summary>
        private void HandleCancel()
        {
            if (!((object)PostProcessState).Equals((object)PostProcessingState.CancelRequest) && !((object)PostProcessState).Equals((object)PostProcessingState.CancelDone))
                PostProcessState = PostProcessingState.Exception;

            PostProcessState = PostProcessingState.CancelDone;

            if (File.Exists(outputFilePostProcess_.FileName))
                File.Delete(outputFilePostProcess_.FileName);
        }

        /// <summary>
        /// The route is cleared first so that workers from an earlier run do not pile up. OnLoad
        /// then adds the subclass's workers. AddFileStuff must run before SetRouteInput, because
        /// SetRouteInput reads the metadata it returns.
        /// </summary>
        private void LoadPostProcess(bool AddFile)
        {
            PostProcessEngine_.Router.Route.Clear();
            OnLoad();
            metaDataTrackingComponents_ = AddFileStuff(AddFile);
            PostProcessEngine_.Router.TrySetIsStoring(true);
            SetRouteInput();


        }

        /// <summary>
        /// The result worker takes its size from the input's active area and its orientation from
        /// the output processor.
        /// </summary>
        private void SetRouteInput()
        {
        PostProcessEngine_.Router.ResultWorker.Width = inputFilePostProcess_.ReadFileInfo.ActiveAreaWidth;
        PostProcessEngine_.Router.ResultWorker.Height = inputFilePostProcess_.ReadFileInfo.ActiveAreaHeight;
            PostProcessEngine_.Router.ResultWorker.Orientation = outputFilePostProcess_.ResultantOrientaion();

            // Without a sensor format, the input format is built from the file's data type,
            // regions and frame stride; otherwise the stored pixel and sensor formats are used.
            if (inputFilePostProcess_.sensorDataFormat == null)
            {
                FrameDataFormat frameDataFormat = new FrameDataFormat(inputFilePostProcess_.ReadFileInfo.DataType,
                    inputFilePostProcess_.ReadFileInfo.RegionOfInterests,
                    inputFilePostProcess_.ReadFileInfo.FrameStride);
                PostProcessEngine_.Router.Route.InputFormat = new RouteDataFormat(frameDataFormat, FrameFlow.Normal,null);
            }
            else PostProcessEngine_.Router.Route.InputFormat = new RouteDataFormat
                (inputFilePostProcess_.pixelDataFormat, inputFilePostProcess_.sensorDataFormat,
                inputFilePostProcess_.ReadFileInfo.FrameStride, FrameFlow.Normal);


            // Tracking metadata, when present, is added to the input format before the subclass
            // hook gets a chance to change the regions.
            if (metaDataTrackingComponents_ != null)
            {

                MetadataBlockFormat metadataBlockFormat =
                    GetMetadataBlockFormat(metaDataTrackingComponents_);

                PostProcessEngine_.Router.Route.InputFormat =
                    PostProcessEngine_.Router.Route.InputFormat.With(metadataFormat: metadataBlockFormat);
            }

            ChangeRouteInputForSelectedRoi();
        }

        protected virtual void ChangeRouteInputForSelectedRoi(){}
        /// <summary>
        /// A preview gets an empty file name, so the result worker writes nothing. Every
        /// orientation step except OrientationCorrection passes the input orientation through
        /// unchanged. The EditSpeXml handler is added to the shared result worker once, whatever
        /// the number of runs.
        /// </summary>
        protected virtual MetaDataTrackingComponents AddFileStuff(bool AddFile)
        {
            if (Name != "OrientationCorrection")
            {
                outputOrientation_ = inputOrientation_;                
            }

            ResultantWorker resultantWorker = PostProcessEngine_.Router.ResultWorker;
            resultantWorker.ReadInputFilename = readInputFilename_;
            if (AddFile) resultantWorker.FileName = outputFilePostProcess_.FileName;
            else resultantWorker.FileName = String.Empty;
            resultantWorker.EditSpeXml -= new EventHandler<EditSpeXmlEventArgs>(OnOutputFilePostProcessEditSpeXml);
            resultantWorker.EditSpeXml += new EventHandler<EditSpeXmlEventArgs>(OnOutputFilePostProcessEditSpeXml);
            MetaDataTrackingComponents metadata = outputFilePostProcess_.GetMetaDataTrackingComponents(true);
            resultantWorker.SetMetaDataTrackingComponents(metadata);
            return metadata;
        }
        #endregion

        #region assorted method     WORKASR

        /// <summary>
        /// Called at the start of Validate, TryIt and DoIt, so the cached regions, rotation, frame
        /// count and orientation always match the file as it is at run time. Both processors read
        /// the file, and the cached values are taken from the output processor.
        /// </summary>
        private void ReadInputFileInfo(string name)
        {
            readInputFilename_ = name;
            ReadFileInfo_ = outputFilePostProcess_.ReadInputFileInfo(name);
            inputFilePostProcess_.ReadInputFileInfo(name);
            inputRegions_ = outputFilePostProcess_.InputRegions;
            rotate_ = outputFilePostProcess_.Rotate;
            framesToStore_ = outputFilePostProcess_.FramesToStore;
            inputOrientation_ = outputFilePostProcess_.OrientationFromInputFile; 
        }

        private bool IsValidState()
        {
            lock (_syncState)
            {
                // All three idle states allow a new run; BusyTryIt, BusyDoIt, Cancel,
                // CancelRequest and Exception do not.
                if ((((object)PostProcessState).Equals((object)PostProcessingState.CancelDone) || ((object)PostProcessState).Equals((object)PostProcessingState.CompletedPostProcess) || ((object)PostProcessState).Equals((object)PostProcessingState.Ready)))
                    return true;
                else return false;
            }
        }
        #endregion

        #region subInterface
        protected abstract void OnLoad();
        #endregion

        #region implementation
        public void ReadFile()
        {
            ReadInputFileInfo(inputFilePostProcess_.FileName);
        }

        /// <summary>
        /// Only these tags are kept: ExposureStarted and ExposureEnded timestamps, frame tracking
        /// when it is enabled, gate tracking Delay and Width, and modulation Phase. Entries are
        /// added in the order of the checks below. For example, the timestamps ExposureStarted and
        /// Other with gate tag Width give ExposureStarted followed by GateTrackingWidth, or by the
        /// frame tracking number first if frame tracking is enabled.
        /// </summary>
        private MetadataBlockFormat GetMetadataBlockFormat(MetaDataTrackingComponents metaDataTrackingComponents)
        {
            List<MetadataFormat> list = new List<MetadataFormat>();
            
            //for now we will only use two timestamps startexposure and end exposure
            if (metaDataTrackingComponents.ListOfTimeStamps.Count > 0)
            {
                foreach (TimeStamp timeStamp in metaDataTrackingComponents.ListOfTimeStamps)
                {
                    if (timeStamp.Tag == "ExposureStarted" || timeStamp.Tag == "ExposureEnded")
                        list.Add(new TimeStampMetadataFormat(timeStamp.Tag, timeStamp.Resolution,timeStamp.dateTimeOffset));
                }
            }
            if(metaDataTrackingComponents.FrameTracking.Enabled) list.Add(MetadataFormat.FrameTrackingNumber);
            //only recong/storing with 2 other tags gate tracking
            if (metaDataTrackingComponents.ListOfGateTracking.Count > 0)
            {
                foreach (TrackingComponent gateTrackingComponents in metaDataTrackingComponents.ListOfGateTracking)
                {
                    if (gateTrackingComponents.Tag == "Delay") list.Add(MetadataFormat.GateTrackingDelay);
                    if (gateTrackingComponents.Tag =="Width") list.Add(MetadataFormat.GateTrackingWidth);
                }   
            }

            if (metaDataTrackingComponents.ListOfModulationTracking.Count > 0)
            {
                foreach (TrackingComponent modTracking in metaDataTrackingComponents.ListOfModulationTracking)
                {
                    if (modTracking.Tag == "Phase") list.Add(MetadataFormat.ModulationTrackingPhase);
                }   
            }



            return new MetadataBlockFormat(list);
        }

        /// <summary>
        /// In override could be used to initialize things based on file content.  
        /// Is called from the enclosed base class when the  input file is called.
        /// </summary>
        protected virtual void OnInit()
        {
            
        }
        #endregion
    }
}
