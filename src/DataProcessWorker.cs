/*
 * Runs a formula of data processes as a chain of child workers inside one worker. Assigning Value
 * builds one child per process in formula order. It then recomputes the output format by walking
 * that chain, where each child reads its input format from an earlier position in the chain or
 * from a data file. OnPrepareWorkSpace must run before OnProcess, because it creates the shared
 * history archives, the history maps and the per-child file sources that OnProcess reads. During
 * processing the incoming item and every child output are stored in history so later children can
 * read them, and the last child's output is returned.
 */
using System;
using System.Collections.Generic;
using TorleTo.DataStorage;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
    internal class DataProcessWorker : DataWorker
    {
        /// <summary>
        /// Formula behind the route; it starts as DataProcessFormula.Empty, and
        /// CustomizeOutputFormat treats a null formula or one with zero processes as a
        /// pass-through.
        /// </summary>
        private DataProcessFormula formula_ = DataProcessFormula.Empty;
        /// <summary>
        /// Child workers, one per formula process and in the same order; OnProcess and
        /// ConnectWorkers both walk it front to back.
        /// </summary>
        private List<DataWorker> formulaRoute_ = new List<DataWorker>();
        /// <summary>
        /// File-backed primary inputs keyed by child worker. OnPrepareWorkSpace fills it only for
        /// children whose primary source is a data file, and FindItemInArchive indexes it directly,
        /// so a child missing from it throws.
        /// </summary>
        private Dictionary<DataWorker, DataFileWorkItemSource> primaryFileArchive_ = new Dictionary<DataWorker, DataFileWorkItemSource>();
        /// <summary>
        /// Same as the primary map, for the secondary inputs of binary processes that read from a
        /// data file.
        /// </summary>
        private Dictionary<DataWorker, DataFileWorkItemSource> secondaryFileArchive_ = new Dictionary<DataWorker, DataFileWorkItemSource>();
        /// <summary>
        /// History entries built in OnPrepareWorkSpace; ArchiveWorkItem searches both lists by
        /// source worker, so they must be set before the first OnProcess call.
        /// </summary>
        private List<HistoricalPassThrough> HistoricalInformationSecondary { get; set;}
        private List<HistoricalPassThrough> HistoricalInformationPrimary { get; set;}

        public DataProcessWorker() : base("DataProcessWorker") { }

        /// <summary>
        /// Derives the route's output format by simulating the chain. sourceInfo holds the route
        /// input at index 0 and each child's output format after it, so a historic offset is
        /// resolved against the count before the current child is added. With three entries, offset
        /// -1 selects index 2 (the previous child's output) and offset -3 selects index 0 (the
        /// route input). Each child's InputFormat is set along the way.
        /// </summary>
        private RouteDataFormat ConnectWorkers()
        {
            RouteDataFormat formats = InputFormat;
            List<RouteDataFormat> sourceInfo = new List<RouteDataFormat> {formats};

            foreach(DataWorker child in formulaRoute_)
            {
                DataProcess process = child.DataProcess;
                RouteDataFormat inDataFormat;
                if(process.PrimaryInputSource is HistoricDataProcessDataSource)
                {
                    int previousIndex = sourceInfo.Count;
                    var historicSource = process.PrimaryInputSource as HistoricDataProcessDataSource;
                    int historicIndex = previousIndex + historicSource.HistoricProcessOffset;
                    // A resolved index below zero falls back to the route input format.
                    inDataFormat = historicIndex > -1 ? sourceInfo[historicIndex] : formats;
                }
                else if (process.PrimaryInputSource is DataFileDataSource)
                {
                    DataFileDataSource dataSource = (DataFileDataSource) process.PrimaryInputSource;
                    DataFileInfo info;
                    // The input format comes from the file's info; if reading it reports any
                    // error, the route input format is used instead.
                    DataFileInfoError fileInfoError = DataFileInfo.TryGet(dataSource.DataFileFullPath, out info);
                    inDataFormat = fileInfoError == DataFileInfoError.None ? new RouteDataFormat(info.FrameFormat, FrameFlow.Normal, info.SensorFormat) : formats;

                }
                else
                {
                    // Only historic and data-file primary sources are handled; any other source
                    // type aborts the format computation.
                    throw new NotSupportedException();
                }
                child.InputFormat = inDataFormat;

                // The route input's frame and sensor formats are passed alongside the child's own
                // input so the process can use them as a reference.
                FrameDataFormat newFrameFormat = process.GetOutputFrameFormat(inDataFormat.FrameFormat, formats.FrameFormat, formats.SensorFormat);
                SensorDataFormat newPixelFormat = process.GetOutputSensorFormat(inDataFormat.SensorFormat, formats.FrameFormat, formats.SensorFormat);

                // Stays null unless the process is binary. For a binary process, a non-historic
                // secondary counts as a normal flow, and a historic one takes the flow recorded at
                // the same kind of offset used for the primary.
                FrameFlow secondaryFlow = null;
                BinaryDataProcess binary = process as BinaryDataProcess;
                if (binary != null)
                {
                    HistoricDataProcessDataSource historical = binary.SecondaryInputSource as HistoricDataProcessDataSource;
                    if (historical == null)
                        secondaryFlow = FrameFlow.Normal;
                    else
                    {
                        int previousIndex = sourceInfo.Count;
                        int offset = historical.HistoricProcessOffset + previousIndex;
                        secondaryFlow = offset > -1 ? sourceInfo[offset].FrameFlow : formats.FrameFlow;
                    }
                }
                FrameFlow totalFlow = inDataFormat.FrameFlow;
                if (secondaryFlow != null)
                {
                    totalFlow = totalFlow.TryJoin(secondaryFlow);
                }

                // If the join yields null, or the input flow was null, the child's flow resets to
                // FrameFlow.Normal; otherwise the process's own flow is combined on top.
                totalFlow = totalFlow != null ? totalFlow.Combine(process.FrameFlow) : FrameFlow.Normal;
                // The appended entry copies the route input format and replaces its sensor format,
                // frame format and flow with this child's results.
                sourceInfo.Add(formats.With(newPixelFormat, null,frameFormat: newFrameFormat, frameFlow:totalFlow));

            }
            // The last entry is the final child's output; with an empty route it is the route
            // input itself.
            return sourceInfo[sourceInfo.Count - 1];
        }


        [System.Diagnostics.Conditional("DEBUG")]
        private void AssertDifferences(RouteDataFormat outputFormats, RouteDataFormat inputFormats)
        {
            var t1 = formula_.GetOutputInfo(inputFormats.FrameFormat, inputFormats.SensorFormat);
            var flow1 = inputFormats.FrameFlow.Combine(FrameFlow);
        }

        /// <summary>
        /// A null or empty formula passes the incoming format through unchanged; otherwise the
        /// result comes from ConnectWorkers, which starts from InputFormat rather than from the
        /// format argument.
        /// </summary>
        protected override RouteDataFormat CustomizeOutputFormat(RouteDataFormat format)
        {
            if (formula_ == null || formula_.Count == 0)
            {
                return format;
            }
            else
            {
                return ConnectWorkers();
            }
        }
        /// <summary>
        /// Passes the item through untouched when there are no children. Otherwise the original
        /// item is archived under a null source, so history entries that refer to the route input
        /// can find it. Then each child in turn pulls its inputs, processes them and has its output
        /// archived for the children after it.
        /// </summary>
        public override DataWorkItem OnProcess(DataWorkItem originalItem, DataWorkItem secondary = null)
        {
            if (formulaRoute_.Count == 0)
            {
                return originalItem;
            }

            ArchiveWorkItem(null, originalItem);
            DataWorkItem workItem = null;
            foreach(DataWorker worker in formulaRoute_)
            {
                DataWorkItem primary; 
                DataWorkItem secondaryTwo;
                if (LocateItemsForProcess(worker, out primary, out secondaryTwo))
                    workItem = worker.Process(primary, secondaryTwo);
                else
                    throw new InvalidOperationException("Malformed formula has a problem locating primary source for a worker!");
                ArchiveWorkItem(worker, workItem);
            }

            // Output of the last child in the route.
            return workItem;
        }

        /// <summary>
        /// Fetches one input for a child. A data-file source pulls the next reference frame from
        /// that child's file source, a historic source takes the child's entry from the given
        /// archive, and any other source type yields null.
        /// </summary>
        private DataWorkItem FindItemInArchive(DataProcessSource source, HistoricalDataArchive archive, Dictionary<DataWorker,DataFileWorkItemSource >fileArchive, DataWorker workerKey)
        {
            DataWorkItem primaryItem = null;
            if (source is DataFileDataSource)
            {
                DataFileWorkItemSource primarySource = fileArchive[workerKey];

                primaryItem = primarySource.PullNextReferenceFrame();
            }
            else if (source is HistoricDataProcessDataSource)
            {
                primaryItem = archive.GetItemFromHistory(workerKey);
            }
            return primaryItem;
        } 
        /// <summary>
        /// Resolves both inputs of a child. A secondary is looked up only for binary processes
        /// whose secondary is not a constant value, so it stays null for unary processes and
        /// constants. Success depends only on finding the primary; a null secondary does not fail
        /// the lookup.
        /// </summary>
        private bool LocateItemsForProcess(DataWorker workerKey, out DataWorkItem primaryItem, out DataWorkItem secondaryItem)
        {
            primaryItem = FindItemInArchive(workerKey.DataProcess.PrimaryInputSource, HistoricalDataArchivePrimary, primaryFileArchive_, workerKey);
            secondaryItem = null;
            if (workerKey.DataProcess is BinaryDataProcess)
            {
                BinaryDataProcess binaryProcess = (BinaryDataProcess) workerKey.DataProcess;
                if (!(binaryProcess.SecondaryInputSource is ConstantValueDataSource))
                {
                    secondaryItem = FindItemInArchive(binaryProcess.SecondaryInputSource, HistoricalDataArchiveSecondary,
                                                      secondaryFileArchive_, workerKey);
                }
            }
            return primaryItem != null;
        }
        /// <summary>
        /// Tears down every child and empties its file sources; the file-source maps themselves are
        /// cleared on the next OnPrepareWorkSpace.
        /// </summary>
        internal override void OnTearDownWorkspace()
        {
            foreach(DataWorker worker in formulaRoute_)
            {
                worker.TearDownWorkspace();
                if (primaryFileArchive_.ContainsKey(worker))
                {
                    DataFileWorkItemSource archive = primaryFileArchive_[worker];
                    archive.ClearAll();
                }
                if(secondaryFileArchive_.ContainsKey(worker))
                {
                    DataFileWorkItemSource archive = secondaryFileArchive_[worker];
                    archive.ClearAll();
                }
            }
        }
        /// <summary>
        /// Order matters here. The file maps are cleared first because Dictionary.Add throws on a
        /// duplicate key, the archives must exist before the history maps are built from them, and
        /// each child receives these shared archives before its own PrepareWorkSpace runs.
        /// </summary>
        internal override void OnPrepareWorkSpace()
        {
            primaryFileArchive_.Clear();
            secondaryFileArchive_.Clear();
            HistoricalDataArchivePrimary = new HistoricalDataArchive();
            HistoricalDataArchiveSecondary = new HistoricalDataArchive();
            // The secondary map is built with true and the primary with false; ArchiveWorkItem
            // later searches both by source worker.
            HistoricalInformationSecondary = HistoricalDataArchiveSecondary.BuildHistoricalMap(formulaRoute_, true);
            HistoricalInformationPrimary = HistoricalDataArchivePrimary.BuildHistoricalMap(formulaRoute_, false);
            foreach(DataWorker worker in formulaRoute_)
            {
                worker.HistoricalDataArchiveSecondary = HistoricalDataArchiveSecondary;
                worker.HistoricalDataArchivePrimary = HistoricalDataArchivePrimary;
                // Children are prepared with this worker's router engine and determinism flag.
                worker.PrepareWorkSpace(RouterEngine, IsIntermediateDeterministic);
                if(worker.DataProcess.PrimaryInputSource is DataFileDataSource)
                {
                    // File sources are created only for file-backed inputs; the process is passed
                    // as a frame-history process when it is one, and as null otherwise.
                    primaryFileArchive_.Add(worker, new DataFileWorkItemSource((DataFileDataSource)worker.DataProcess.PrimaryInputSource, worker.DataProcess as FrameHistoryDataProcess));
                }

                BinaryDataProcess binary = worker.DataProcess as BinaryDataProcess;
                if (binary != null && binary.SecondaryInputSource is DataFileDataSource)
                {
                    secondaryFileArchive_.Add(worker, new DataFileWorkItemSource((DataFileDataSource)binary.SecondaryInputSource, worker.DataProcess as FrameHistoryDataProcess));
                }
            }
        }



        /// <summary>
        /// Setting the same formula reference does nothing. A non-null formula rebuilds all
        /// children, then either adopts the formula's frame flow or, if the flow is unchanged,
        /// refreshes the output format directly. A null formula is stored without rebuilding the
        /// children or refreshing the format.
        /// </summary>
        public DataProcessFormula Value
        {
            get {return formula_;}
            set 
            {
                if (formula_ == value)
                {
                    return;
                }

                formula_ = value;

                if(formula_ != null)
                {
                    CreateDataWorkers();
                    if(FrameFlow != formula_.FrameFlow)
                    {
                        FrameFlow = formula_.FrameFlow;
                    }
                    else
                    {
                        UpdateOutputFormat();
                    }
                }
            }
        }

        /// <summary>
        /// Maps each process to a worker by its Name and copies that process's parameters onto the
        /// worker, keeping formula order; formulaRoute_ receives the finished list at the end.
        /// </summary>
        private void CreateDataWorkers()
        {
            if (formulaRoute_ != null)
            {
                formulaRoute_ = null;
            }          
            List<DataWorker> formulaList = new List<DataWorker>();
            foreach(DataProcess process in formula_)
            {
                DataWorker worker = null;
                switch (process.Name)
                {
                    case "Background Correction":
                        worker = new BackGroundSubtractionWorker();
                        ((BackGroundSubtractionWorker)worker).ReferenceFullPath = ((BackgroundCorrectionDataProcess) process).ReferenceFullPath;
                        break;
                    case "Blemish Correction":
                        worker = new BlemishCorrectionWorker();
                        ((BlemishCorrectionWorker)worker).DefectMapFullPath = ((BlemishCorrectionDataProcess)process).DefectMapFullPath;
                        break;
                    case "Cosmic Ray Correction":
                        worker = new CosmicRayCorrectionWorker();
                        ((CosmicRayCorrectionWorker)worker).Method = ((CosmicRayCorrectionDataProcess)process).Method;
                        ((CosmicRayCorrectionWorker)worker).KernelSize = ((CosmicRayCorrectionDataProcess)process).KernelSize;
                        break;
                    case "Crop Process":
                        worker = new CropWorker();
                        ((CropWorker)worker).Areas = ((CropDataProcess)process).Areas;
                        break;
                    case "Cross Section":
                        worker = new CrossSectionWorker();
                        ((CrossSectionWorker)worker).Direction = ((CrossSectionDataProcess)process).Direction;
                        ((CrossSectionWorker)worker).Method = ((CrossSectionDataProcess)process).Method;
                        ((CrossSectionWorker)worker).FrameCrossSectionSize = ((CrossSectionDataProcess)process).FrameCrossSectionSize;
                        break;
                    case "Fast Fourier Transform":
                        worker = new FastFourierTransformProcess();
                        ((FastFourierTransformProcess)worker).Output = ((FastFourierTransformDataProcess)process).Output;
                        break;
                    case "Flatfield Correction":
                        worker = new FlatFieldWorker();
                        ((FlatFieldWorker)worker).ReferenceFullPath = ((FlatfieldCorrectionDataProcess)process).ReferenceFullPath;
                        break;
                    case "Frame Combination":
                        worker = new FrameCombinationWorker();
                        ((FrameCombinationWorker)worker).FramesCombined = ((FrameCombinationDataProcess)process).FramesCombined;
                        ((FrameCombinationWorker)worker).Method = ((FrameCombinationDataProcess)process).Method;
                        break;
                    case "Orientation Correction":
                        worker = new OrientationWorker();
                        ((OrientationWorker) worker).OrientationApplied = ((OrientationCorrectionDataProcess) process).OrientationApplied;
                        break;
                    case "Point-wise Binary Process":
                        // The point-wise binary worker receives this worker as well as its
                        // process.
                        worker = new PointWiseBinaryProcess((PointwiseBinaryDataProcess)process, this);
                        break;
                    case "Point-wise Unary Process":
                        worker = new PointWiseUnaryProcess((PointwiseUnaryDataProcess) process);
                        break;
                    case "Data Promotion":
                        worker = new PromoteWorker();
                        ((PromoteWorker)worker).PixelFormat = ((DataPromotionDataProcess)process).PixelFormat;
                        break;
                    case "Reduction":
                        worker = new ReductionProcess();
                        ((ReductionProcess) worker).Operation = ((ReductionDataProcess)process).Operation;
                        break;
                    case "Software Binning":
                        worker = new SoftwareBinningWorker();
                        ((SoftwareBinningWorker) worker).Binning = ((SoftwareBinningDataProcess) process).Binning;
                        break;
                    case "Threshold":
                        worker = new ThresholdProcess((ThresholdDataProcess) process);
                        break;
                    case "RegionExtraction":
                        worker = new ExtractWorker();
                        ((ExtractWorker)worker).RegionsOfInterestSelected = ((RegionExtractionDataProcess)process).RegionIndex;
                        break;
                    case "Derivative":
                        worker = new DerivationWorker();
                        ((DerivationWorker)worker).Method = ((DerivativeDataProcess)process).Method;
                        break;
                    case "Frame History":
                        worker = new HistoricalWorker((FrameHistoryDataProcess)process);
                        break;
                }
                // Each child keeps its process so later steps can read its input sources and frame
                // flow.
                worker.DataProcess = process;
                formulaList.Add(worker);
            }
            formulaRoute_ = formulaList;
        }

        /// <summary>
        /// Stores an item in every history entry whose source is sourceWorker, primary entries
        /// first. candidatesLeft counts down across both lists, so every entry but the last
        /// receives true: with two primary matches and one secondary match, the flags are true,
        /// true, false. A null sourceWorker targets entries fed by the route input.
        /// </summary>
        private void ArchiveWorkItem(DataWorker sourceWorker, DataWorkItem workItem)
        {
            var matchSource = HistoricalInformationSecondary.FindAll(x => x.WorkerSource == sourceWorker);
            var primaryMatch = HistoricalInformationPrimary.FindAll(x => x.WorkerSource == sourceWorker);
            int candidatesLeft = matchSource.Count + primaryMatch.Count;
            foreach(var match in primaryMatch)
            {
                candidatesLeft--;
                match.PutItemToHistory(workItem, candidatesLeft > 0);
            }

            foreach(var match in matchSource)
            {
                candidatesLeft--;
                match.PutItemToHistory(workItem, candidatesLeft > 0);
            }
        }
    }
}
