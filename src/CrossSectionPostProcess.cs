/*
 * Configures a cross-section post-process from an area-of-interest box (x, y and frame ranges) and
 * an output region. The data is cropped to that box and, unless Name equals DataExtract, reduced
 * along OperationAxes using FrameCombination. Setup derives the resultant region and the operation
 * name, and OnInit and OnValidate copy the box, regions and frame counts into the validator.
 * OnLoad then configures the input file post-process, builds the route (optional generic hook
 * worker, crop worker, cross-section worker) and builds the DataModified XML, while AddFileStuff
 * wires the router's result worker to the output file. FrameMapping elements from the output
 * calibration, when present, are sliced to the resultant region's x range and copied into the
 * output file's tracking fields.
 */
using System;
using System.Xml.Linq;
using System.ComponentModel;
using TorleTo.DataStorage;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using TorleTo.SensingDevices;
using TorleTo.DataStorage.Metadata;

namespace TorleTo.DataProcessing
{
    /// <summary>
    /// Represents a CrossSection post processing operation
    /// </summary>
    public class CrossSectionPostProcess : PostProcessBase
    {
        #region Intialization
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">Post process name</param>
        public CrossSectionPostProcess(string name) : base(name)
        {
            //Create the validator
            Validator_ = new CrossSectionValidator();
            //build the CrossSection operation
            crossSectionWorker_ = new CrossSectionWorker();
            //build the Cropping operation
            cropWorker_ = new CropWorker();

            // Called only after the validator and both workers exist, so the input file
            // post-process is switched to cross-section handling on a fully built object.
            inputFilePostProcess_.HandleCrossSection();
        }

        #endregion

        # region Setting Properties
        
        /// <summary>
        /// gets or sets The operation name for passing to the file
        /// </summary>
        private string OperationName { get; set; }

        /// <summary>
        /// acquire mode
        /// </summary>
        internal ModeOfAcquire AcqireMode { get; set; }

        /// <summary>
        /// configure the cropping operation and prepare resultant information
        /// </summary>
        public void Setup()
        {
            // Stays null if OperationAxes matches none of the four cases, and that null is still
            // added to the list below.
            RegionOfInterest output_board = null;
            LongBox3D aoi_lbox3d = AreaOfInterestBox;
            // The start is the box's left edge shifted by the first output region, so OutputRegion
            // must hold at least one region; xmin 10 with OutputRegion[0].X 5 gives x_start 15.
            int x_start = (int)aoi_lbox3d.xmin + OutputRegion[0].X;
            int y_start = (int)aoi_lbox3d.ymin + OutputRegion[0].Y;
            //do calc now since aoi is changed below
            int width = (int)(aoi_lbox3d.xmax - aoi_lbox3d.xmin + 1);
            // Sizes are inclusive: ymin 0 and ymax 3 give height 4.
            int height = (int)(aoi_lbox3d.ymax - aoi_lbox3d.ymin + 1);
            // Every direction keeps the same position and size and differs only in the third and
            // sixth constructor arguments: width for Vertical and Frame, height for Horizontal and
            // Frame, otherwise 1. A 10 by 4 box in Vertical gives (x, 10, 10, y, 4, 1).
            switch (OperationAxes)
            {
                case CrossSectionDirection.Filter:
                    OperationName = "Filter";
                    output_board = new RegionOfInterest(x_start, width, 1, y_start, height, 1);
                    break;
                case CrossSectionDirection.Vertical:
                    OperationName = "Vertical";
                    output_board = new RegionOfInterest(x_start, width, width, y_start, height, 1);
                    break;
                case CrossSectionDirection.Horizontal:
                    OperationName = "Horizontal";
                    output_board = new RegionOfInterest(x_start, width, 1, y_start, height, height);
                    break;
                case CrossSectionDirection.Frame:
                    OperationName = "Frame";
                    output_board = new RegionOfInterest(x_start, width, width, y_start, height, height);
                    break;
            }

            // Setup leaves ResultantRegions with exactly one region, which GetMetaData reads as
            // ResultantRegions[0].
            var rois = new List<RegionOfInterest>();
            rois.Add(output_board);
            ResultantRegions = new RegionOfInterestCollection(rois);
        }

        /// <summary>
        /// assign resultant regions to output file
        /// </summary>
        /// <returns> resultant regions </returns>
        private RegionOfInterestCollection AssignRegions()
        {
            // Has the same effect as the OutputRegion setter, pushing the current collection to
            // the output file post-process before OnLoad configures anything else.
            outputRegions_ = this.OutputRegion;
            outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection = this.OutputRegion;
            return this.OutputRegion;
        }

        /// <summary>
        /// Create metadata contained in the output file
        /// </summary>
        /// <returns> string to appended to the output file</returns>
        private Dictionary<string, object> CreateMetaDataString()
        {
            // Builds a DataModified element that nests the cross-section element, DataSelection
            // and RegionOfInterest, and returns it in a dictionary under the key "##ADDNODES##".
            var xmlDoc = new XmlDocument();
            var box = AreaOfInterestBox;
            Dictionary<string, object> addNodes = new Dictionary<string, object>();

            // create DataModified node
            var dataModified = xmlDoc.CreateElement("DataModified", "http://www.vendor.example/spe/2009");
            string current_user = Environment.UserName;
            var lastIndex = current_user.LastIndexOf('\\');
            current_user = current_user.Substring(lastIndex + 1);
            dataModified.SetAttribute("user", current_user);
            // The date is the local time, with its offset, at the moment OnLoad builds the
            // metadata.
            string datetime_string = XmlConvert.ToString(DateTimeOffset.Now);
            dataModified.SetAttribute("date", datetime_string);

            // create CrossSection node
            var crossSection = xmlDoc.CreateElement(Name, "http://www.vendor.example/spe/2009");
            // The inclusive extent is taken whichever bound is larger: ymin 2, ymax 5 gives 4;
            // ymin 5, ymax 2 gives 5 - 3 = 2.
            var roiheight = (box.ymax + 1 > box.ymin) ? box.ymax + 1 - box.ymin : box.ymin - (box.ymax + 1);
            var roiwidth = (box.xmax + 1 > box.xmin) ? box.xmax + 1 - box.xmin : box.xmin - (box.xmax + 1);
            // DataExtract gets no type or method attribute, matching OnLoad, which adds no
            // cross-section worker for it. OperationName is set only by Setup, so Setup must run
            // before this.
            if (Name != DataExtract)
            {
                crossSection.SetAttribute("type", OperationName);
                crossSection.SetAttribute("method", FrameCombination.ToString());
            }
            // Invariant culture keeps the numbers free of locale-specific formatting.
            crossSection.SetAttribute("x", box.xmin.ToString(System.Globalization.CultureInfo.InvariantCulture));
            crossSection.SetAttribute("width", roiwidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
            crossSection.SetAttribute("y", box.ymin.ToString(System.Globalization.CultureInfo.InvariantCulture));
            crossSection.SetAttribute("height", roiheight.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var dataSelection = xmlDoc.CreateElement("DataSelection", "http://www.vendor.example/spe/2009");
            // Frames are written 1-based: zmin 0 and zmax 9 give frameStart 1 and frameEnd 10.
            dataSelection.SetAttribute("frameStart", (box.zmin + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            dataSelection.SetAttribute("frameEnd", (box.zmax + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));

            // create regionOfInterest node
            var regionOfInterest = xmlDoc.CreateElement("RegionOfInterest", "http://www.vendor.example/spe/2009");
            // Describes OutputRegion[0], not the resultant region built by Setup.
            regionOfInterest.SetAttribute("x", OutputRegion[0].X.ToString(System.Globalization.CultureInfo.InvariantCulture));
            regionOfInterest.SetAttribute("width", OutputRegion[0].Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            regionOfInterest.SetAttribute("xBinning", OutputRegion[0].XBinning.ToString(System.Globalization.CultureInfo.InvariantCulture));
            regionOfInterest.SetAttribute("y", OutputRegion[0].Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            regionOfInterest.SetAttribute("height", OutputRegion[0].Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            regionOfInterest.SetAttribute("yBinning", OutputRegion[0].YBinning.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Nesting is DataModified, then cross-section, then DataSelection, then
            // RegionOfInterest, with DataModified as the document root.
            dataModified.AppendChild(crossSection);
            crossSection.AppendChild(dataSelection);
            dataSelection.AppendChild(regionOfInterest);

            xmlDoc.AppendChild(dataModified);
            // The value stored is the XmlDocument itself, which OnLoad assigns to DataModified.
            addNodes.Add("##ADDNODES##", xmlDoc);

            return addNodes;
        }

        /// <summary>
        /// Add file stuff
        /// </summary>
        protected override MetaDataTrackingComponents AddFileStuff(bool addFile)
        {
            // Frame results ask for tracking components without the objective; every other
            // direction asks with it.
            bool needObjective = !(OperationAxes == CrossSectionDirection.Frame);

            //add route workers and metadata
            var router = PostProcessEngine_.Router;
            var resultWorker = router.ResultWorker;
            resultWorker.ReadInputFilename = readInputFilename_;
            // Frame stores one frame; other directions store FrameToStore, which OnInit sets to
            // the box's frame count.
            resultWorker.FrameToStore = GetResultantFrames();
            if (addFile)
            {
                resultWorker.FileName = outputFilePostProcess_.FileName;
            }
            else
            {
                // An empty file name is given to the result worker when no file is to be added.
                resultWorker.FileName = "";
            }
            
            // Removed before it is added, so the handler is on the worker once, whatever the number
            // of runs.
            resultWorker.EditSpeXml -= OnOutputFilePostProcessEditSpeXml;
            resultWorker.EditSpeXml += OnOutputFilePostProcessEditSpeXml;

            // The same components object is handed to the result worker and returned to the
            // caller.
            MetaDataTrackingComponents trackingComponents = outputFilePostProcess_.GetMetaDataTrackingComponents(needObjective);
            // set meta data
            resultWorker.SetMetaDataTrackingComponents(trackingComponents);

            IEnumerable<XElement> list;
            // Frame-mapping metadata is rewritten only when mappings exist and the operation is
            // DataExtract or Horizontal.
            if (IsMetaDataUpdateRequired(out list))
            {
                DoMetaDataUpdate(list);
            }

            return trackingComponents;
        }

        /// <summary>
        /// gets the resultant frames
        /// </summary>
        /// <returns> resultant frame </returns>
        private long GetResultantFrames()
        {
            // Frame direction combines all selected frames into one, so one frame is reported.
            return (OperationAxes == CrossSectionDirection.Frame) ? 1 : FrameToStore;
        }

        /// <summary>
        /// sets the resultant orientation
        /// </summary>
        private void SetResultantOrientation()
        {
            // Vertical results are flagged with MirrorVertically combined with Rotate180; every
            // other direction resets the flag to None.
            if (OperationAxes == CrossSectionDirection.Vertical)
            {
                ImageOrientation resultOrientation = ImageOrientation.MirrorVertically | ImageOrientation.Rotate180;
                outputFilePostProcess_.OrientationAppliedFromPostProcess = resultOrientation;
            }
            else
            {
                outputFilePostProcess_.OrientationAppliedFromPostProcess = ImageOrientation.None;
            }
        }

        /// <summary>
        /// try to output frame from file
        /// </summary>
        /// <returns> data work item </returns>
        public override DataWorkItem TryIt()
        {
            AcqireMode =  ModeOfAcquire.TryIt;
            if (OperationAxes == CrossSectionDirection.Frame)
            {
                // Frame direction accumulates every frame of the box: zmin 3 and zmax 7 give 5
                // accumulations.
                inputFilePostProcess_.Accumulations = AreaOfInterestBox.zmax + 1 - AreaOfInterestBox.zmin;
            }
            else
            {
                inputFilePostProcess_.Accumulations = 1;
            }

            // The mode and accumulations are set before the base run starts.
            return base.TryIt();
        }

        /// <summary>
        /// do it to start calc
        /// </summary>
        /// <returns> true on success </returns>
        public override bool DoIt()
        {
            AcqireMode =  ModeOfAcquire.DoIt;
            return base.DoIt();
        }

        protected override void OnInit()
        {
           // The FrameToStore setter also forwards the value to the output file and the validator.
           // Frame gives 1; otherwise zmin 2 and zmax 6 give 5.
           FrameToStore = (OperationAxes == CrossSectionDirection.Frame) ? 1 : AreaOfInterestBox.zmax + 1 - AreaOfInterestBox.zmin;
           // Trying starts at the first frame of the box. The casts below rely on the
           // CrossSectionValidator assigned in the constructor.
           TryFrame = AreaOfInterestBox.zmin;

           ((CrossSectionValidator)(Validator_)).OperationAxes = OperationAxes;
           ((CrossSectionValidator)(Validator_)).AreaOfInterestBox = AreaOfInterestBox;
           ((CrossSectionValidator)(Validator_)).ResultantRegions = OutputRegion;
           ((CrossSectionValidator)(Validator_)).FrameCount = inputFilePostProcess_.FramesToStore;
        }

        /// <summary>
        /// Completion Event
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The completion event arguments</param>
        protected override void OnCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Resets the mode set by TryIt or DoIt once the run completes.
            AcqireMode = ModeOfAcquire.None;
        }

        /// <summary>
        /// do validation before running
        /// </summary>
        /// <param name="DoItOrTryIt">Type of operation: DoIt or TryIt</param>
        /// <returns><see cref="ValidationResults">ValidationResults</see> object.</returns>
        protected override ValidationResults OnValidate(bool DoItOrTryIt)
        {
            // OnInit runs first so the validator sees the current box, regions and frame counts.
            // The validator's TryFrame is then 0 when DoItOrTryIt is true, and otherwise the box's
            // first frame.
            OnInit();
            ((CrossSectionValidator)(Validator_)).TryFrame = DoItOrTryIt ? 0 : TryFrame;
            ValidationResults results = Validator_.Validate();
            if (!results.IsValid)
            {
                return results;
            }

            return results;
        }

        /// <summary>
        /// Setup input parameters and create metadata
        /// </summary>
        protected override void OnLoad()
        {
            // assign resultant region of interests to output file post process
            // assign resultant metadata object to output post process
            AssignRegions();

            // FramesToStore holds the exclusive end frame, not a count: zmin 2 and zmax 6 give
            // StartFrame 2 and FramesToStore 7.
            inputFilePostProcess_.StartFrame = areaOfInterestBox_.zmin;
            inputFilePostProcess_.FramesToStore = areaOfInterestBox_.zmax + 1;
            if (OperationAxes == CrossSectionDirection.Frame)
            {
                // End minus start gives the frame count, 7 - 2 = 5 in the example above.
                inputFilePostProcess_.Accumulations = inputFilePostProcess_.FramesToStore - inputFilePostProcess_.StartFrame;
            }
            else
            {
                inputFilePostProcess_.Accumulations = 1;
            }

            // assign resultant orientation to output metadata post process
            SetResultantOrientation();

            // The generic hook worker is added only for Frame without frame mappings, and before
            // the crop worker, so the route runs hook, crop, then cross-section.
            if (AddGenericWorker())
            {
                var genericWorker = new GenericHookWorker();
                genericWorker.Notifier = outputFilePostProcess_.GenericHookEventHandler;
                PostProcessEngine_.Router.Route.Add(genericWorker); 
            }

            // Cropping is always added; for DataExtract the route ends here.
            PostProcessEngine_.Router.Route.Add(cropWorker_);
            // build Cross Section object
            if (this.Name != DataExtract)
            {
                PostProcessEngine_.Router.Route.Add(crossSectionWorker_);

                //define width and height 
                crossSectionWorker_.Method = FrameCombination;
                crossSectionWorker_.Direction = OperationAxes; ;
                // Index 0 refers to the single region that Setup builds.
                crossSectionWorker_.SelectedRoi = 0;
                if (OperationAxes == CrossSectionDirection.Frame)
                {
                    // Frame combines every frame in the box: zmin 0 and zmax 9 give 10.
                    crossSectionWorker_.FrameCrossSectionSize = (int)(areaOfInterestBox_.zmax - areaOfInterestBox_.zmin + 1);
                }
            }

            // Crop sizes are inclusive: xmin 10 and xmax 19 give width 10, and the long bounds are
            // cast to int.
            CroppingArea croppingArea = new CroppingArea((int)areaOfInterestBox_.xmin, (int)areaOfInterestBox_.ymin, (int)(areaOfInterestBox_.xmax - areaOfInterestBox_.xmin + 1), (int)(areaOfInterestBox_.ymax - areaOfInterestBox_.ymin + 1));
            List<CroppingArea> cropArea = new List<CroppingArea>();
            cropArea.Add(croppingArea);
            cropWorker_.Areas = new ReadOnlyCollection<CroppingArea>(cropArea);

            outputFilePostProcess_.PostProcess = this;
            // The metadata is built last, after the regions, orientation and workers are set.
            DataModified = CreateMetaDataString();
            inputFilePostProcess_.SelectedRoi = SelectedRoi;
        }

        #endregion

        #region Postprocess Properties

        /// <summary>
        /// gets or sets The resultant region of interest collection
        /// </summary>
        public RegionOfInterestCollection ResultantRegions
        {
            get
            {
                return Regions_;
            }
            set
            {
                Regions_ = value;
            }
        }

        /// <summary>
        /// gets or sets The postprocess output region of interest collection
        /// </summary>
        public RegionOfInterestCollection OutputRegion
        {
            get
            {
                return outputRegions_;
            }
            set
            {
                outputRegions_ = value;
                // Keeps the output file post-process in step with this collection on every
                // assignment.
                outputFilePostProcess_.PostProcessResultantRegionOfInterestCollection = value;
            }
        }

        /// <summary>
        /// gets PostProcess start frame
        /// </summary>
        public long StartFrame
        {
            get
            {
                // Reads the input file post-process, so it reflects zmin only after OnLoad.
                return inputFilePostProcess_.StartFrame;
            }
        }
        /// <summary>
        /// gets or sets PostProcess frame to store
        /// </summary>
        public long FrameToStore
        {
            get
            {
                return framesToStore_;
            }
            set
            {
                framesToStore_ = value;       
                // Also passes the value to the output file and the validator, so all three agree.
                outputFilePostProcess_.FramesToStore = value;
                ((CrossSectionValidator)(Validator_)).FrameToStore = value;
            }
        }
        /// <summary>
        /// gets or sets PostProcess Cross Section direction axes
        /// </summary>
        public CrossSectionDirection OperationAxes { get; set; }
        /// <summary>
        /// gets or sets PostProcess Cross Section frame combination method
        /// </summary>
        public CrossSectionMethod FrameCombination { get; set; }
        /// <summary>
        /// gets or sets PostProcess object's Value
        /// </summary>
        public Object Value { get; private set; }
        /// <summary>
        /// gets or sets selected ROI
        /// </summary>
        public int SelectedRoi { get; set; }
        /// <summary>
        /// gets or sets AreaOfInterestPoint
        /// </summary>
        public LongPoint3D AreaOfInterestPoint { get; set; }
        /// <summary>
        /// gets or sets AreaOfInterestBox
        /// </summary>
        public LongBox3D AreaOfInterestBox 
        {
            get
            {
                return areaOfInterestBox_;
            }
            set
            {
                areaOfInterestBox_ = value;
            }
        }

        #endregion
 
        #region Implementation
        /// <summary>
        /// Get Frame Mapping List
        /// </summary>
        /// <returns> Frame Mapping List </returns>
        private IEnumerable<XElement> GetFrameMappingList()
        {
            // With no calibration element an empty list is returned, so callers treat that as "no
            // mappings".
            IEnumerable<XElement> list = new List<XElement>();
            var mdElement = outputFilePostProcess_.Calibration;
            if (mdElement == null)
            {
                return list;
            }

            XNamespace ns = "http://www.vendor.example/spe/2009";
            // ToList materialises the FrameMapping children, so the repeated Count calls do not
            // re-scan the XML.
            list = mdElement.Elements(ns + "FrameMapping").ToList();
            return list; 
        }

        /// <summary>
        /// Is add generic worker or not 
        /// </summary>
        /// <returns> result </returns>
        private bool AddGenericWorker()
        {
            // True only for Frame direction when the calibration has no FrameMapping elements.
            if (OperationAxes == CrossSectionDirection.Frame && GetFrameMappingList().Count() == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determine if meta data update is needed
        /// </summary>
        /// <param name="list">meta data list</param>
        /// <returns> result </returns>
        private bool IsMetaDataUpdateRequired(out IEnumerable<XElement> list)
        {
            list = GetFrameMappingList();
            if (list.Count() == 0)
            {
                return false;
            }
            // With mappings present, an update is needed for DataExtract or Horizontal; other
            // directions return false.
            if (Name == DataExtract || OperationAxes == CrossSectionDirection.Horizontal)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Meata data update
        /// </summary>
        /// <param name="list">meta data list</param>
        private void DoMetaDataUpdate(IEnumerable<XElement> list)
        {
            // Switches the output file to update mode before the tracking fields are filled.
            outputFilePostProcess_.WriteMode = WriteMode.Update;

            XElement ex;
            XAttribute xAttr, xRes, xAbsolute;
            foreach (XElement element in list)
            {
                // Only the first child node is examined; if it is not an element, the mapping is
                // skipped.
                ex = element.FirstNode as XElement;
                if (ex != null)
                {
                    if (ex.Name.LocalName == "FrameTrackingNumberInformation")
                    {
                        outputFilePostProcess_.IsFrameTracking = true;
                        outputFilePostProcess_.FrameTrackingNumberInformation = GetMetaData(element.Value);
                    }
                    else if (ex.Name.LocalName == "GateTrackingInformation")
                    {
                        outputFilePostProcess_.IsGateTracking = true;
                        // The first attribute's value selects Width or Delay; other values set
                        // only IsGateTracking.
                        xAttr = ex.FirstAttribute;
                        if (xAttr.Value == "Width")
                        {
                            outputFilePostProcess_.IsGateTrackingWidth = true;
                            outputFilePostProcess_.GateTrackingWidth = GetMetaData(element.Value);
                        }
                        else if (xAttr.Value == "Delay")
                        {
                            outputFilePostProcess_.IsGateTrackingDelay = true;
                            outputFilePostProcess_.GateTrackingDelay = GetMetaData(element.Value);
                        }

                    }
                    else if (ex.Name.LocalName == "ModulationTrackingInformation")
                    {
                        outputFilePostProcess_.IsModulationTracking = true;
                        xAttr = ex.FirstAttribute;
                        if (xAttr.Value == "Phase")
                        {
                            outputFilePostProcess_.IsModulationTracking = true;
                            outputFilePostProcess_.ModulationTrackingPhase = GetMetaData(element.Value);
                        }
                    }
                    else if (ex.Name.LocalName == "TimeStampInformation")
                    {
                        // The first attribute selects started or ended; any other value skips the
                        // element before the remaining attributes are read.
                        xAttr = ex.FirstAttribute;

                        if (xAttr.Value == "ExposureStarted")
                        {
                            outputFilePostProcess_.IsStartExposure = true;
                            outputFilePostProcess_.ExposureStarted = GetMetaData(element.Value);
                        }
                        else if (xAttr.Value == "ExposureEnded")
                        {
                            outputFilePostProcess_.IsEndExposure = true;
                            outputFilePostProcess_.ExposureEnded = GetMetaData(element.Value);
                        }
                        else
                        {
                            continue;
                        }

                        // Resolution and absolute time are read from the second and third
                        // attributes, in that order.
                        xRes = xAttr.NextAttribute;
                        outputFilePostProcess_.Resolution = xRes.Value;
                        xAbsolute = xRes.NextAttribute;
                        // XmlConvert parses an xs:dateTime string and throws FormatException if
                        // the text is not one.
                        outputFilePostProcess_.AbsoluteTime = XmlConvert.ToDateTimeOffset(xAbsolute.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Get Meta data 
        /// </summary>
        /// <param name="value">xml value</param>
        /// <returns> result </returns>
        private string GetMetaData(string value)
        {
            string metaData = string.Empty;
            // Keeps the values at indexes X through X + Width - 1 of the first resultant region,
            // each followed by a comma. "a,b,c,d,e" with X 1 and Width 3 gives "b,c,d,". The list
            // needs at least X + Width entries, or the indexing throws IndexOutOfRangeException.
            string[] valueMetaData = value.Split(',');
            var builder = new System.Text.StringBuilder();

            int x = ResultantRegions[0].X;
            for (int i = x; i < (x + ResultantRegions[0].Width); i++)
            {
                builder.Append(valueMetaData[i]);
                builder.Append(",");
            }
            metaData = builder.ToString();
            return metaData;
        }

        /// <summary>
        /// Remove last coma delimiter	
        /// </summary>
        /// <param name="value">xml value</param>
        /// <returns> result </returns>
        private string RemoveLastComaDelimiter(string value)
        {
            // remove last coma delimiter
            var lastIndex = value.LastIndexOf(',');
            // "b,c,d," becomes "b,c,d"; a string with no comma comes back unchanged.
            if (lastIndex == -1)
            {
                return value;
            }
            return value.Remove(lastIndex);
        }

        /// <summary>
        /// Replaces the regions in the route's input format with outputRegions_, keeping everything
        /// else in the format.
        /// </summary>
        protected override void ChangeRouteInputForSelectedRoi()
        {
            var region = outputRegions_;

            SensorDataFormat sensorFormat = PostProcessEngine_.Router.Route.InputFormat.SensorFormat;
            if(sensorFormat != null)
            {
                // With a sensor format present, only its rendered regions change, and the result
                // is wrapped back into the route format.
                sensorFormat = sensorFormat.With(renderedRegions: region);
                RouteDataFormat routeDataFormat = PostProcessEngine_.Router.Route.InputFormat;
                routeDataFormat = routeDataFormat.With(sensorFormat: sensorFormat);
                PostProcessEngine_.Router.Route.InputFormat = routeDataFormat;
            }
            else
            {
                // Without a sensor format, a new frame format keeps the current pixel format and
                // uses the output regions.
                FrameDataFormat frameFormat = new FrameDataFormat(PostProcessEngine_.Router.Route.InputFormat.FrameFormat.PixelFormat, region);
                PostProcessEngine_.Router.Route.InputFormat = PostProcessEngine_.Router.Route.InputFormat.With(frameFormat: frameFormat);
            }
        }

        /// <summary>
        /// Cross section post process worker
        /// </summary>
        private CrossSectionWorker crossSectionWorker_;
        /// <summary>
        /// cropping worker
        /// </summary>
        private CropWorker cropWorker_;
        /// <summary>
        /// area of interest box region, the total to-be-exported data to file, may not be the final output file if ROI is specified in cross section
        /// </summary>
        private LongBox3D areaOfInterestBox_;

        #endregion
    }
}
