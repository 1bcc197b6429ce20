/*
 * Opens an SPE input through the data-storage reader, keeps its file info, regions, orientation
 * and calibration, then reads per-frame tracking metadata from the tail of each frame stride and
 * turns it into metadata XML. GetMetaDataTrackingComponents reads the file's metadata description
 * and, through InitializeBlobMetaData, clears the accumulated text and gives each tracking field a
 * negative byte offset measured back from the end of a stride. GenericHookEventHandler decodes
 * those fields for every frame of a work item, appends them as comma-separated text and strips the
 * metadata bytes from the frame data. FuncToUpdateMetaData then builds the data-history XML and,
 * when the post-process and calibration call for it, the frame-mapping XML from that text.
 * ReadInputFileInfo must run first, since the later steps use the SPE reader and calibration it
 * sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;

using TorleTo.SensingDevices;
using TorleTo.DataStorage;
using TorleTo.DataStorage.Metadata;

namespace TorleTo.DataProcessing
  {
  internal class OutputFilePostProcess
  {
    /// <summary>
    /// Keys in PostProcess.DataModified are matched with Contains, so any key holding this marker
    /// anywhere is treated as text content rather than as an attribute.
    /// </summary>
    internal const string DataHistoryContentKey = "##CONTENT##";
    /// <summary>
    /// A key holding this marker makes SavePostProcess return the entry's value, cast to
    /// XmlDocument, in place of the document it was building.
    /// </summary>
    internal const string DataHistoryAddNodes = "##ADDNODES##";

    /// <summary>
    /// Namespace used to look for a FrameMapping child in Calibration and for one of the
    /// FrameMapping elements built in SaveFrameMapping.
    /// </summary>
    private XNamespace xn =
      "http://www.vendor.example/spe/2009";

    /// <summary>
    /// Taken from the SPE reader in ReadInputFileInfo and null until then; the frame-mapping checks
    /// test it for a FrameMapping child element.
    /// </summary>
    internal XElement Calibration { get; private set; }
    internal string FileName { get; set; }

    /// <summary>
    /// Does nothing unless a data reader is open. Both references are cleared, so the next
    /// ReadInputFileInfo opens a new reader instead of reusing this one.
    /// </summary>
    internal void CloseInputFile()
    {
      if (_DataReader != null)
      {
        _DataReader.TearDownDataWorkSpace();

        if (_SpeReader != null)
          _SpeReader.Close();

        _DataReader = null;
        _SpeReader = null;
      }
    }
    /// <summary>
    /// Copies frame count, regions and orientation out of the new FileInfo before any reader is
    /// opened, so these properties follow the latest file name even when an open reader is reused.
    /// </summary>
    internal TorleTo.DataStorage.FileInfo ReadInputFileInfo(string fileName)
    {
      ReadFileInfo = new DataStorage.FileInfo(fileName);
      FramesToStore = ReadFileInfo.Frames;
      InputRegions = ReadFileInfo.RegionOfInterests;
      OrientationFromInputFile = ReadFileInfo.Orientation;

      // An already open reader is kept, so a second call without CloseInputFile keeps reading
      // through the first reader.
      if (_DataReader == null)
        _DataReader = ReadFileInfo.OpenRead(fileName);

      // The `as` cast gives null for a reader that is not an SpeReader, and the next line reads
      // Calibration through it, so the opened reader has to be an SpeReader.
      _SpeReader = _DataReader as TorleTo.DataStorage.SpeReader;

      Calibration = _SpeReader.Calibration;
      
      return ReadFileInfo;
    }

    internal bool Rotate { get; set; }
    internal ImageOrientation OrientationFromInputFile { get; private set; }
    /// <summary>
    /// Flags the post-process applies on top of the input orientation; ResultantOrientaion combines
    /// the two.
    /// </summary>
    internal ImageOrientation OrientationAppliedFromPostProcess { get; set; }
    
    internal RegionOfInterestCollection PostProcessResultantRegionOfInterestCollection
    { get; set; }
    
    /// <summary>
    /// Without a transposed input, the flags combine by XOR, so an input InvertedX and a
    /// post-process InvertedX cancel. With a transposed input the post-process flags are first
    /// remapped onto the swapped axes. Example: input Transposed|InvertedX, post-process InvertedX
    /// alone gives postProcess1 InvertedY and postProcess3 Transposed; XOR with the input's
    /// InvertedX then yields Transposed|InvertedX|InvertedY.
    /// </summary>
    internal ImageOrientation ResultantOrientaion()
    {
      bool rotate = ((OrientationFromInputFile & ImageOrientation.Transposed) == ImageOrientation.Transposed);
      if (!rotate)
        return OrientationAppliedFromPostProcess ^ OrientationFromInputFile;
      else
      {
        ImageOrientation postProcess1 = ImageOrientation.Normal;
        ImageOrientation postProcess2 = ImageOrientation.Normal;
        ImageOrientation postProcess3 = ImageOrientation.Normal;

        // Once the input is transposed, an X inversion requested by the post-process acts on the
        // stored Y axis, and the next test maps Y to X the same way.
        if ((OrientationAppliedFromPostProcess & ImageOrientation.InvertedX)
          == ImageOrientation.InvertedX)
          postProcess1 = ImageOrientation.InvertedY;

        if ((OrientationAppliedFromPostProcess & ImageOrientation.InvertedY)
          == ImageOrientation.InvertedY)
          postProcess2 = ImageOrientation.InvertedX;

        // A post-process transpose on an already transposed image becomes an inversion of both
        // axes; with no post-process transpose, the input's transpose has to be kept, so
        // Transposed is set.
        if ((OrientationAppliedFromPostProcess & ImageOrientation.Transposed)
          == ImageOrientation.Transposed)
          postProcess3 = ImageOrientation.InvertedX | ImageOrientation.InvertedY;
        else
          postProcess3 = ImageOrientation.Transposed;

        ImageOrientation postProcessResultant =
          postProcess1 ^ postProcess2 ^ postProcess3;

        // `&` binds tighter than `^`, so only the input's inversion bits are XORed in and its
        // Transposed bit is dropped, its effect already being carried by postProcess3.
        return postProcessResultant ^ OrientationFromInputFile & ~ImageOrientation.Transposed;
      }
    }

    /// <summary>
    /// Set by ReadInputFileInfo; FramesToStore and InputRegions are copied from it at the same
    /// time.
    /// </summary>
    internal TorleTo.DataStorage.FileInfo ReadFileInfo { get; private set; }
    internal long FramesToStore { get; set; }
    internal TorleTo.SensingDevices.RegionOfInterestCollection InputRegions { get; private set; }

    /// <summary>
    /// Builds a Replace registration for the DataHistory section whose data is the document from
    /// SavePostProcess, and hands it to a MetadataEventArgs built over regs. A second registration
    /// for the Frame section follows only when UpdateMetaDataFrameMapping holds.
    /// </summary>
    internal void FuncToUpdateMetaData(List<TorleTo.DataStorage.Metadata.Registration> regs)
    {
      MetadataEventArgs mdargs = new MetadataEventArgs(regs, false);

      TorleTo.DataStorage.Metadata.Registration reg = new
            TorleTo.DataStorage.Metadata.Registration();

      reg.Mode = TorleTo.DataStorage.Metadata.WriteMode.Replace;
      reg.Type = TorleTo.DataStorage.Metadata.SectionType.String;
      reg.CallerID = "DataProcessing.PostProcess";
      reg.Section = TorleTo.DataStorage.Metadata.Section.DataHistory;

      XmlDocument xdoc = SavePostProcess();

      reg.data = xdoc;
      mdargs.Add(reg);

      if (UpdateMetaDataFrameMapping)
      {
        FuncUpdateMetaDataFrameMapping(regs);
      }
    }
    
    private string GetUserName()
    {
      string name = Environment.UserName;

      int i = name.LastIndexOf('\\');
      string nameToReturn = name.Substring((i + 1));
      return nameToReturn;
    }

    /// <summary>
    /// Produces a DataModified element holding the user and an XML-format timestamp, with one child
    /// element named after the post-process. Each DataModified entry becomes either text content,
    /// an attribute, or a complete replacement document, depending on its key.
    /// </summary>
    private XmlDocument SavePostProcess()
    {
      XmlDocument customSection = new XmlDocument();

      XmlElement written = customSection.CreateElement(
          "DataModified", "http://www.vendor.example/spe/2009");
      string USER_STRING = Environment.UserName;

      int i = USER_STRING.LastIndexOf('\\');
      USER_STRING = USER_STRING.Substring(i + 1);
      written.SetAttribute("user", USER_STRING);
      string modified = XmlConvert.ToString(DateTimeOffset.Now);
      written.SetAttribute("date", modified);

      XmlElement e = customSection.CreateElement(this.PostProcess.Name, "http://www.vendor.example/spe/2009");

      // Entries are handled in enumeration order; content entries are concatenated in that order,
      // and entries after an ADDNODES key are not processed because the method returns there.
      foreach (var kvp in this.PostProcess.DataModified)
      {
        string key = kvp.Key;
        if (key.Contains(DataHistoryAddNodes) == true)
        {
          // Returns the stored document itself, so the user, date and any attributes gathered so
          // far are not part of the result.
          return (XmlDocument)kvp.Value;
        }
        else if (key.Contains(DataHistoryContentKey) == true)
        {
          e.InnerText = e.InnerText + (string)kvp.Value;
        }
        else
        {
          e.SetAttribute(key, (string)kvp.Value);
        }
      }

      written.AppendChild(e);
      customSection.AppendChild(written);
      return customSection;
    }

    internal PostProcessBase PostProcess { get; set; }

    /// <summary>
    /// Closes only the SPE reader; the data reader and both references remain until CloseInputFile
    /// tears down the work space.
    /// </summary>
    public void PostProcessCompletedEvent(object sender, AsyncCompletedEventArgs e)
    {
      if (_SpeReader != null)
        _SpeReader.Close();
    }

    /// <summary>
    /// A non-null regions argument replaces the stored collection. Otherwise a previously stored
    /// collection is kept, and the file's own regions are used only when nothing has been stored
    /// yet. The chosen collection stays in PostProcessResultantRegionOfInterestCollection for later
    /// calls.
    /// </summary>
    private RegionOfInterestCollection GetRegions(TorleTo.DataStorage.FileInfo fileInfo,
      TorleTo.SensingDevices.RegionOfInterestCollection regions, ImageOrientation Orientation)
    {
      List<TorleTo.SensingDevices.RegionOfInterest> postProcessRegions =
        new List<TorleTo.SensingDevices.RegionOfInterest>();

      if (regions != null)
      {
        PostProcessResultantRegionOfInterestCollection = regions;
      }
      else if (PostProcessResultantRegionOfInterestCollection == null)
      {
        PostProcessResultantRegionOfInterestCollection = fileInfo.RegionOfInterests;
      }
      return PostProcessResultantRegionOfInterestCollection;
    }

    /// <summary>
    /// True only for a cross-section post-process that meets the frame-mapping rule in
    /// UpdateMetaDataFrameMappingForCrossSectionPostProcess.
    /// </summary>
    private bool IsFrameMapping
    {
      get
      {
        CrossSectionPostProcess cspp = this.PostProcess as CrossSectionPostProcess;
        return (cspp != null) && UpdateMetaDataFrameMappingForCrossSectionPostProcess(cspp);
      }
    }

    /// <summary>
    /// Reads the metadata description of frame 0 through the SPE reader. With allowMetaData the
    /// descriptions become time stamps, frame tracking and tracking component lists; without it the
    /// lists stay empty and only AbsoluteTime and Resolution are taken. InitializeBlobMetaData runs
    /// in both cases and again sets AbsoluteTime and Resolution, preferring the end stamp, so those
    /// are the values left on return.
    /// </summary>
    internal TorleTo.DataStorage.MetaDataTrackingComponents GetMetaDataTrackingComponents(bool allowMetaData = true)
    {
      LFMetaData lfm = new LFMetaData(_SpeReader);

      lfm.FillMetaData(0);

      DateTimeOffset absoluteTime;

      List<TorleTo.DataStorage.TimeStamp> dummyTimeStamps = new List<TorleTo.DataStorage.TimeStamp>();
      List<TorleTo.DataStorage.TrackingComponent> gateTrackingComponents = new List<TorleTo.DataStorage.TrackingComponent>();

      List<TorleTo.DataStorage.TrackingComponent> modulationTrackingComponents = new List<TorleTo.DataStorage.TrackingComponent>();

      // Frame tracking stays disabled with bit depth 0 unless the file declares a frame tag.
      TorleTo.DataStorage.FrameTracking dummyFrameTracking = new TorleTo.DataStorage.FrameTracking(false, 0);

      if (allowMetaData)
      {
        if (lfm.Start)
        {
          // XmlConvert throws FormatException on text not in XML schema form, so a malformed
          // resolution, bit depth or time ends the call before the TryParse below runs.
          dummyTimeStamps.Add(new TorleTo.DataStorage.TimeStamp("ExposureStarted", XmlConvert.ToInt64(lfm.StartStamp.resolution), XmlConvert.ToInt32(lfm.StartStamp.bitDepth), XmlConvert.ToDateTimeOffset(lfm.StartStamp.absoluteTime)));
          if (DateTimeOffset.TryParse(lfm.StartStamp.absoluteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out absoluteTime) == true)
          {
            this.AbsoluteTime = absoluteTime;
          }
        }
        if (lfm.End)
        {
          dummyTimeStamps.Add(new TorleTo.DataStorage.TimeStamp("ExposureEnded", XmlConvert.ToInt64(lfm.EndStamp.resolution), XmlConvert.ToInt32(lfm.EndStamp.bitDepth), XmlConvert.ToDateTimeOffset(lfm.EndStamp.absoluteTime)));
          // Running after the start stamp, a parseable end time overwrites the start time, so with
          // both stamps present the end time is kept.
          if (DateTimeOffset.TryParse(lfm.EndStamp.absoluteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out absoluteTime) == true)
          {
            this.AbsoluteTime = absoluteTime;
          }
        }

        if (lfm.FrameTrack)
        {
          dummyFrameTracking = new TorleTo.DataStorage.FrameTracking(true, XmlConvert.ToInt32(lfm.FrameTag.bitDepth));
        }
        if (lfm.GateTracking)
        {
          gateTrackingComponents = new List<TorleTo.DataStorage.TrackingComponent>(lfm.GateTrackingComponents);
        }

        if (lfm.ModulationTracking)
        {
          modulationTrackingComponents = new List<TorleTo.DataStorage.TrackingComponent>(lfm.ModulationTrackingComponents);
        }
      }
      else
      {
        // Here the start stamp is preferred and the end stamp is used only without one;
        // InitializeBlobMetaData later overrides this with the end stamp when one exists.
        if (lfm.Start)
        {
          if (DateTimeOffset.TryParse(lfm.StartStamp.absoluteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out absoluteTime) == true)
          {
            this.AbsoluteTime = absoluteTime;
          }
          this.Resolution = lfm.StartStamp.resolution;
        }
        else if (lfm.End)
        {
          if (DateTimeOffset.TryParse(lfm.EndStamp.absoluteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out absoluteTime) == true)
          {
            this.AbsoluteTime = absoluteTime;
          }
          this.Resolution = lfm.EndStamp.resolution;
        }
      }

      // Must run after the metadata read above, since it takes every tracking flag and byte offset
      // from the same description.
      InitializeBlobMetaData(lfm);
      return new TorleTo.DataStorage.MetaDataTrackingComponents(dummyTimeStamps, dummyFrameTracking, gateTrackingComponents, modulationTrackingComponents, 0);
    }

    internal bool SoftwareBinning { get; set; }
    internal DateTimeOffset AbsoluteTime { get; set; }
    internal string Resolution { get; set; }



    internal TorleTo.DataStorage.Metadata.WriteMode WriteMode { get; set; }


    /// <summary>
    /// Frame-section counterpart of FuncToUpdateMetaData; its write mode comes from WriteMode,
    /// which ClearMetaData resets to Replace.
    /// </summary>
    private void FuncUpdateMetaDataFrameMapping(List<TorleTo.DataStorage.Metadata.Registration> regs)
    {
      MetadataEventArgs mdargs = new MetadataEventArgs(regs, false);

      TorleTo.DataStorage.Metadata.Registration reg = new
            TorleTo.DataStorage.Metadata.Registration();

      reg.Mode = this.WriteMode;
      reg.Type = TorleTo.DataStorage.Metadata.SectionType.String;
      reg.CallerID = "DataProcessing.PostProcess";
      reg.Section = TorleTo.DataStorage.Metadata.Section.Frame;


      XmlDocumentFragment xdoc = SaveFrameMapping();

      reg.data = xdoc;
      mdargs.Add(reg);
    }

    /// <summary>
    /// These strings gather one value per frame followed by a comma, such as "10,11,12,", and
    /// SaveFrameMapping trims the final comma.
    /// </summary>
    internal string ExposureStarted { get; set; }
    internal string ExposureEnded { get; set; }
    int FrameMappingId { get; set; }
    internal string FrameTrackingNumberInformation { get; set; }
    internal string GateTrackingDelay { get; set; }
    internal string GateTrackingWidth { get; set; }
    internal string ModulationTrackingPhase { get; set; }

    /// <summary>
    /// Emptying the strings matters because GenericHookEventHandler only appends; without this,
    /// values from an earlier file would stay at the front of each list.
    /// </summary>
    private void ClearMetaData()
    {
      this.ExposureStarted = string.Empty;
      this.ExposureEnded = string.Empty;
      this.FrameTrackingNumberInformation = string.Empty;
      this.GateTrackingDelay = string.Empty;
      this.GateTrackingWidth = string.Empty;
      this.ModulationTrackingPhase = string.Empty;
      this.WriteMode = TorleTo.DataStorage.Metadata.WriteMode.Replace;
    }

    /// <summary>
    /// Ids restart at 1 on every call and advance only when an element is written, in the fixed
    /// order frame tracking, start, end, gate width, gate delay, modulation. Example: with only
    /// start exposure and gate width on, they get ids 1 and 2. Both time-stamp elements share the
    /// single AbsoluteTime and Resolution values.
    /// </summary>
    private XmlDocumentFragment SaveFrameMapping()
    {
      FrameMappingId = 1;
      XmlDocument xdoc = new XmlDocument();
      XmlDocumentFragment frame = xdoc.CreateDocumentFragment();

      if (IsFrameTracking == true)
      {
        XmlElement e = xdoc.CreateElement("FrameMapping", "http://www.vendor.example/spe/2009");
        e.SetAttribute("id", FrameMappingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FrameMappingId++;
        e.SetAttribute("orientation", "Normal");

        // The trimmed list is written back into the property before it is used as element text.
        this.FrameTrackingNumberInformation = RemoveLastComaDelimiter(this.FrameTrackingNumberInformation);
        XmlElement metaData = xdoc.CreateElement("FrameTrackingNumberInformation", "http://www.vendor.example/spe/2009");
        metaData.InnerText = this.FrameTrackingNumberInformation;
        e.AppendChild(metaData);

        frame.AppendChild(e);
      }

      if (IsStartExposure == true)
      {
        XmlElement e = xdoc.CreateElement("FrameMapping", "http://www.vendor.example/spe/2009");
        e.SetAttribute("id", FrameMappingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FrameMappingId++;
        e.SetAttribute("orientation", "Normal");
        XmlElement metaData = xdoc.CreateElement("TimeStampInformation", "http://www.vendor.example/spe/2009");

        metaData.SetAttribute("event", "ExposureStarted");
        metaData.SetAttribute("resolution", this.Resolution);
        metaData.SetAttribute("absoluteTime", XmlConvert.ToString(this.AbsoluteTime));

        metaData.InnerText = RemoveLastComaDelimiter(this.ExposureStarted);
        e.AppendChild(metaData);

        frame.AppendChild(e);
      }

      if (IsEndExposure == true)
      {
        XmlElement e = xdoc.CreateElement("FrameMapping", "http://www.vendor.example/spe/2009");
        e.SetAttribute("id", FrameMappingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FrameMappingId++;
        e.SetAttribute("orientation", "Normal");
        XmlElement metaData = xdoc.CreateElement("TimeStampInformation", "http://www.vendor.example/spe/2009");

        metaData.SetAttribute("event", "ExposureEnded");
        metaData.SetAttribute("resolution", this.Resolution);
        metaData.SetAttribute("absoluteTime", XmlConvert.ToString(this.AbsoluteTime));

        metaData.InnerText = RemoveLastComaDelimiter(this.ExposureEnded);
        e.AppendChild(metaData);
        
        frame.AppendChild(e);
      }

      if (IsGateTrackingWidth == true)
      {
        XmlElement e = xdoc.CreateElement("FrameMapping", "http://www.vendor.example/spe/2009");
        e.SetAttribute("id", FrameMappingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FrameMappingId++;
        e.SetAttribute("orientation", "Normal");
        XmlElement metaData = xdoc.CreateElement("GateTrackingInformation", "http://www.vendor.example/spe/2009");
        metaData.SetAttribute("component", "Width");

        string metaValue = RemoveLastComaDelimiter(this.GateTrackingWidth);
        string metaMonotonic = IsGateTrackingMonoTonic(metaValue);
        metaData.SetAttribute("monotonic", metaMonotonic);

        metaData.InnerText = metaValue;
        e.AppendChild(metaData);

        frame.AppendChild(e);
      }

      if (IsGateTrackingDelay == true)
      {
        // xn.NamespaceName holds the same namespace as the literal the other elements use, so
        // every FrameMapping element ends up in one namespace.
        XmlElement gateDelay = xdoc.CreateElement("FrameMapping", xn.NamespaceName);
        gateDelay.SetAttribute("id", FrameMappingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FrameMappingId++;
        gateDelay.SetAttribute("orientation", "Normal");
        XmlElement gateMetaData = xdoc.CreateElement("GateTrackingInformation", "http://www.vendor.example/spe/2009");
        gateMetaData.SetAttribute("component", "Delay");

        string metaValue = RemoveLastComaDelimiter(this.GateTrackingDelay);
        string metaMonotonic = IsGateTrackingMonoTonic(metaValue);
        gateMetaData.SetAttribute("monotonic", metaMonotonic);

        gateMetaData.InnerText = metaValue;
        gateDelay.AppendChild(gateMetaData);

        frame.AppendChild(gateDelay);
      }

      if (IsModulationTracking == true)
      {
        XmlElement e = xdoc.CreateElement("FrameMapping", "http://www.vendor.example/spe/2009");
        e.SetAttribute("id", FrameMappingId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        FrameMappingId++;
        e.SetAttribute("orientation", "Normal");
        XmlElement metaData = xdoc.CreateElement("ModulationTrackingInformation", "http://www.vendor.example/spe/2009");
        metaData.SetAttribute("component", "Phase");

        string metaValue = RemoveLastComaDelimiter(this.ModulationTrackingPhase);
        // Modulation phase is checked with the same monotonic test as the gate components.
        string metaMonotonic = IsGateTrackingMonoTonic(metaValue);
        metaData.SetAttribute("monotonic", metaMonotonic);

        metaData.InnerText = metaValue;
        e.AppendChild(metaData);

        frame.AppendChild(e);
      }
      return frame;
    }

    /// <summary>
    /// Cross-section post-processes use their own rule and return immediately; software binning
    /// depends on the calibration; any other post-process type gives false.
    /// </summary>
    private bool UpdateMetaDataFrameMapping
    {
      get
      {
        CrossSectionPostProcess cspp = this.PostProcess as CrossSectionPostProcess;
        if (cspp != null)
          return UpdateMetaDataFrameMappingForCrossSectionPostProcess(cspp);

        SoftwareBinningPostProcess sbpp = this.PostProcess as SoftwareBinningPostProcess;
        return
          (sbpp != null) && UpdateMetaDataFrameMappingForSoftwareBinningPostProcess(sbpp);
      }
    }

    /// <summary>
    /// The answer depends only on Calibration having a FrameMapping child in the xn namespace.
    /// </summary>
    private bool UpdateMetaDataFrameMappingForSoftwareBinningPostProcess(SoftwareBinningPostProcess sbpp)
    {
      if ((Calibration != null) && (Calibration.Element(xn + "FrameMapping") != null))
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// An Xy cross-section always qualifies; any other direction needs a calibration FrameMapping
    /// child and at least one tracking flag set.
    /// </summary>
    private bool UpdateMetaDataFrameMappingForCrossSectionPostProcess(CrossSectionPostProcess cspp)
    {
      return
        (cspp.OperationAxes == CrossSectionDirection.Xy) ||
        ((Calibration != null) && (Calibration.Element(xn + "FrameMapping") != null) && IsFrameMappingMetaData);
    }

    /// <summary>
    /// Gate tracking is tested through IsGateTracking as a whole rather than its width and delay
    /// parts.
    /// </summary>
    private bool IsFrameMappingMetaData
    {
      get
      {
        return
          IsFrameTracking ||
          IsStartExposure ||
          IsEndExposure ||
          IsGateTracking ||
          IsModulationTracking;
      }
    }

    #region Tracking Components
    /// <summary>
    /// Set by InitializeBlobMetaData from the file's metadata and read per frame by
    /// GenericHookEventHandler; width and delay come from the gate components present.
    /// </summary>
    internal bool IsGateTracking { get; set; }
    internal bool IsGateTrackingDelay { get; set; }
    internal bool IsGateTrackingWidth { get; set; }
    internal bool IsModulationTracking { get; set; }
    internal bool IsFrameTracking { get; set; }
    internal bool IsStartExposure { get; set; }
    internal bool IsEndExposure { get; set; }
    private int frameTrackingbitDept { get; set; }

    /// <summary>
    /// For frame i the field address is Stride*(i+1) plus a negative relative offset, counting back
    /// from the end of that frame's stride. Example: stride 1040 and modulation at -8 reads bytes
    /// 1032 to 1039 for the first frame. Values are decoded in the machine's byte order and
    /// appended with a trailing comma.
    /// </summary>
    internal void GenericHookEventHandler(GenericHookEventArgs args)
    {
      DataWorkItem workItem = args.WorkItem;
      if (workItem == null) { return; }

      for (int i = 0; i < workItem.Frames; i++)
      {
        int frame = i + 1;
        if (IsStartExposure)
        {
          int relativeOffSet = (workItem.RouteFormat.FrameFormat.Stride * frame) + exposureStartedTimeStampRelativeOffset_;
          this.exposureStartedTimeStamp_ = BitConverter.ToInt64(workItem.Data, relativeOffSet);
          this.ExposureStarted = this.ExposureStarted + Convert.ToString(this.exposureStartedTimeStamp_, CultureInfo.InvariantCulture) + ",";
        }

        if (IsEndExposure)
        {
          int relativeOffSet = (workItem.RouteFormat.FrameFormat.Stride * frame) + exposureEndedTimeStampRelativeOffset_;
          this.exposureEndedTimeStamp_ = BitConverter.ToInt64(workItem.Data, relativeOffSet);
          this.ExposureEnded = this.ExposureEnded + Convert.ToString(this.exposureEndedTimeStamp_, CultureInfo.InvariantCulture) + ",";
        }

        if (IsFrameTracking)
        {
          int relativeOffSet = (workItem.RouteFormat.FrameFormat.Stride * frame) + frameTrackingNumberRelativeOffset_;
          this.frameTrackingNumber_ = BitConverter.ToInt64(workItem.Data, relativeOffSet);
          this.FrameTrackingNumberInformation = this.FrameTrackingNumberInformation + Convert.ToString(this.frameTrackingNumber_, CultureInfo.InvariantCulture) + ",";
        }

        if (IsGateTrackingWidth)
        {
          int relativeOffSet = (workItem.RouteFormat.FrameFormat.Stride * frame) + gateTrackingWidthRelativeOffset_;
          this.gateTrackingWidth_ = BitConverter.ToDouble(workItem.Data, relativeOffSet);
          this.GateTrackingWidth = this.GateTrackingWidth + Convert.ToString(this.gateTrackingWidth_, CultureInfo.InvariantCulture) + ",";
        }

        if (IsGateTrackingDelay)
        {
          int relativeOffSet = (workItem.RouteFormat.FrameFormat.Stride * frame) + gateTrackingDelayRelativeOffset_;
          this.gateTrackingDelay_ = BitConverter.ToDouble(workItem.Data, relativeOffSet);
          this.GateTrackingDelay = this.GateTrackingDelay + Convert.ToString(this.gateTrackingDelay_, CultureInfo.InvariantCulture) + ",";
        }

        if (IsModulationTracking)
        {
          int relativeOffSet = (workItem.RouteFormat.FrameFormat.Stride * frame) + modulationTrackingRelativeOffset_;
          this.modulationTrackingPhase_ = BitConverter.ToDouble(workItem.Data, relativeOffSet);
          this.ModulationTrackingPhase = this.ModulationTrackingPhase +
            Convert.ToString(this.modulationTrackingPhase_, CultureInfo.InvariantCulture) + ",";
        }
      }

      // Set for every non-null work item, whether or not bytes are removed below.
      args.IsBlobModify = true;
      // Frames carrying trailing metadata have a stride larger than their size; the frames are
      // packed end to end, copied back to the start of Data, and the route format is given a
      // stride equal to the size. Example: 3 frames of stride 1040 and size 1024 become 3072
      // contiguous bytes.
      if (workItem.RouteFormat.FrameFormat.Stride != workItem.RouteFormat.FrameFormat.Size)
      {
        byte[] modifiedFrames = new byte[workItem.Frames * workItem.RouteFormat.FrameFormat.Size];
        CopyWithoutMetaData(workItem.Data, modifiedFrames, workItem.Frames, workItem.RouteFormat.FrameFormat.Stride, workItem.RouteFormat.FrameFormat.Size);
        Buffer.BlockCopy(modifiedFrames, 0, workItem.Data, 0, modifiedFrames.Length);

        workItem.ReinterpretRouteFormat(workItem.RouteFormat.With(null, workItem.RouteFormat.FrameFormat.Size, null, null, null));
      }
    }

    /// <summary>
    /// Copies frameSize bytes from each frameStride step of source. Example: stride 1040, size 1024
    /// copies source 0, 1040, 2080 to destination 0, 1024, 2048.
    /// </summary>
    private void CopyWithoutMetaData(byte[] source, byte[] destination, int frames, int frameStride, int frameSize)
    {
      int iSource = 0;
      int iDestination = 0;
      for (int i = 0; i < frames; i++)
      {
        Array.Copy(source, iSource, destination, iDestination, frameSize);
        iSource += frameStride;
        iDestination += frameSize;
      }
    }

    private void InitializeBlobMetaData(LFMetaData lfm)
    {
      // This resets the accumulated strings and write mode before a new read; every tracking flag
      // is then set again from this file's metadata.
      ClearMetaData();

      // Both flags must be set before InitializeTrackingInformation, which reads them to place the
      // modulation and gate fields.
      IsGateTracking = lfm.GateTracking;
      IsModulationTracking = lfm.ModulationTracking;
      InitializeTrackingInformation(lfm);

      // Offsets start at 0 and become negative only for fields that are present.
      frameTrackingNumberRelativeOffset_ = 0;
      IsFrameTracking = lfm.FrameTrack;

      if (lfm.FrameTrack == true)
      {
        IsFrameTracking = true;
        // The bit depth must be stored before InitializeFrameTrackingNumberInformation, which
        // sizes the field from it.
        frameTrackingbitDept = XmlConvert.ToInt32(lfm.FrameTag.bitDepth);
        InitializeFrameTrackingNumberInformation();
      }

      exposureEndedTimeStampRelativeOffset_ = 0;
      IsEndExposure = lfm.End;
      if (lfm.End == true)
      {
        IsEndExposure = true;
        int bitDept = XmlConvert.ToInt32(lfm.EndStamp.bitDepth);
        // Rounds bits up to whole bytes: 64 gives 8, 33 gives 5. The end stamp is placed just
        // before the previous field, for example -40 after modulation, both gate parts and frame
        // tracking.
        int dataSizeInBytes = (bitDept + 7) / 8;
        this.exposureEndedTimeStampRelativeOffset_ = this.lastMetadataRelativeOffset_ - dataSizeInBytes;
        this.lastMetadataRelativeOffset_ = this.exposureEndedTimeStampRelativeOffset_;
        DateTimeOffset absoluteTime;
        if (DateTimeOffset.TryParse(lfm.EndStamp.absoluteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out absoluteTime) == true)
        {
          this.AbsoluteTime = absoluteTime;
        }
        this.Resolution = lfm.EndStamp.resolution;
      }

      exposureStartedTimeStampRelativeOffset_ = 0;
      IsStartExposure = lfm.Start;
      if (lfm.Start == true)
      {
        IsStartExposure = true;
        int bitDept = XmlConvert.ToInt32(lfm.StartStamp.bitDepth);
        int dataSizeInBytes = (bitDept + 7) / 8;
        // The start stamp is laid out last, so it sits in front of the end stamp when both exist.
        this.exposureStartedTimeStampRelativeOffset_ = this.lastMetadataRelativeOffset_ - dataSizeInBytes;
        this.lastMetadataRelativeOffset_ = this.exposureStartedTimeStampRelativeOffset_;

        // An end stamp takes precedence, so the start stamp supplies AbsoluteTime and Resolution
        // only when there is no end stamp.
        if (lfm.End == false)
        {
          DateTimeOffset absoluteTime;
          if (DateTimeOffset.TryParse(lfm.StartStamp.absoluteTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out absoluteTime) == true)
          {
            this.AbsoluteTime = absoluteTime;
          }
          this.Resolution = lfm.StartStamp.resolution;
        }

      }
    }

    /// <summary>
    /// Resets the layout cursor to 0 and places modulation, then gate width, then gate delay, each
    /// 8 bytes before the previous. Example with all three: modulation -8, width -16, delay -24,
    /// leaving the cursor at -24.
    /// </summary>
    private void InitializeTrackingInformation(LFMetaData lfm)
    {
      gateTrackingWidth_ = null;
      gateTrackingDelay_ = null;
      modulationTrackingPhase_ = null;

      lastMetadataRelativeOffset_ = 0;
      gateTrackingWidthRelativeOffset_ = 0;
      gateTrackingDelayRelativeOffset_ = 0;
      modulationTrackingRelativeOffset_ = 0;
      IsGateTrackingDelay = false;
      IsGateTrackingWidth = false;

      if (IsModulationTracking)
      {
        // Modulation phase is an 8-byte double placed in the last 8 bytes of the frame stride. The
        // gate offsets set below stack under it.
        modulationTrackingRelativeOffset_ = -sizeof(double);
        lastMetadataRelativeOffset_ = -sizeof(double);
      }

      if (IsGateTracking == false)
      { return; }

      // Two components mean both parts; otherwise the first component's tag decides, so with gate
      // tracking on at least one component has to be listed.
      if (lfm.GateTrackingComponents.Count() == 2)
      {
        IsGateTrackingDelay = true;
        IsGateTrackingWidth = true;

        gateTrackingWidthRelativeOffset_ = lastMetadataRelativeOffset_ - sizeof(double);
        // With both gate components present, width sits in the 8 bytes below any modulation phase
        // and delay in the 8 before it. Any later field must start below the delay.
        gateTrackingDelayRelativeOffset_ = gateTrackingWidthRelativeOffset_ - sizeof(double);
        lastMetadataRelativeOffset_ = gateTrackingDelayRelativeOffset_;
      }
      else
      {
        // Only a tag reading "width" in any letter case selects width; every other tag is treated
        // as delay.
        if (lfm.GateTrackingComponents[0].Tag.ToLower() == "width")
        {
          IsGateTrackingWidth = true;
          gateTrackingWidthRelativeOffset_ = lastMetadataRelativeOffset_ - sizeof(double);
        }
        else
        {
          IsGateTrackingDelay = true;
          gateTrackingDelayRelativeOffset_ = lastMetadataRelativeOffset_ - sizeof(double);
        }
        lastMetadataRelativeOffset_ = lastMetadataRelativeOffset_ - sizeof(double);
      }
    }



    /// <summary>
    /// Only tags of 57 to 64 bits, which round up to 8 bytes, are accepted, matching the 8-byte
    /// read in GenericHookEventHandler; a 32-bit tag rounds to 4 and throws NotSupportedException.
    /// </summary>
    private void InitializeFrameTrackingNumberInformation()
    {
      frameTrackingNumber_ = null;
      int dataSizeInBytes = (frameTrackingbitDept + 7) / 8;
      if (dataSizeInBytes != sizeof(Int64))
        throw new NotSupportedException();

      frameTrackingNumberRelativeOffset_ = this.lastMetadataRelativeOffset_ - dataSizeInBytes;
      this.lastMetadataRelativeOffset_ = frameTrackingNumberRelativeOffset_;
    }

    #region Utilities
    /// <summary>
    /// Cuts from the last comma to the end: "3,4,5," gives "3,4,5" and "3,4" gives "3". A string
    /// without commas, including the empty string, is returned as is.
    /// </summary>
    private string RemoveLastComaDelimiter(string value)
    {
      int ilast = value.LastIndexOf(',');
      if (ilast == -1)
        return value;
      else
        return value.Remove(ilast);
    }


    /// <summary>
    /// Returns the text "True" or "False" for an XML attribute. Empty text splits into one element
    /// and gives "False", as does a single value. "2,2,2" counts as monotonic because equal
    /// neighbours pass both checks; "1,3,2" passes neither and gives "False".
    /// </summary>
    private string IsGateTrackingMonoTonic(string value)
    {
      string[] dataSet = value.Split(new char[] { ',' });
      if (dataSet.Count() <= 1)
        return "False";

      if (!IsIncreasing(dataSet) && !IsDecreasing(dataSet))
        return "False";
      else
        return "True";
    }

    /// <summary>
    /// The loop begins with element 0 compared against itself, which always passes, and any later
    /// drop returns false.
    /// </summary>
    private bool IsIncreasing(string[] dataSet)
    {
      double last = Convert.ToDouble(dataSet[0], CultureInfo.InvariantCulture);
      double next = 0.0;
      foreach (string valueString in dataSet)
      {
        next = Convert.ToDouble(valueString, CultureInfo.InvariantCulture);
        if (next < last)
          return false;

        last = next;
      }
      return true;
    }

    /// <summary>
    /// Mirror of IsIncreasing: any later rise returns false.
    /// </summary>
    private bool IsDecreasing(string[] dataSet)
    {
      double last = Convert.ToDouble(dataSet[0], CultureInfo.InvariantCulture);
      double next = 0.0;
      foreach (string valueString in dataSet)
      {
        next = Convert.ToDouble(valueString, CultureInfo.InvariantCulture);
        if (next > last)
          return false;

        last = next;
      }
      return true;
    }
    #endregion
    #endregion

    public static readonly long OffSet = 678;

    /// <summary>
    /// Layout cursor, never positive: the offset from the end of a stride where the last placed
    /// field begins, so the next field is placed below it.
    /// </summary>
    private int lastMetadataRelativeOffset_ = 0;


    #region Gate Tracking Delay, Width and then Modulation Tracking Phase
    /// <summary>
    /// Each nullable value holds the field decoded from the latest frame and is set back to null
    /// when the layout is rebuilt; each offset counts back from the end of a stride.
    /// </summary>
    private double? gateTrackingDelay_ = null;
    private int gateTrackingDelayRelativeOffset_ = 0;

    private double? gateTrackingWidth_ = null;
    private int gateTrackingWidthRelativeOffset_ = 0;

    private double? modulationTrackingPhase_ = null;
    private int modulationTrackingRelativeOffset_ = 0;
    #endregion


    #region Frame Tracking Number
    /// <summary>
    /// Read from an 8-byte slot whose offset is fixed by InitializeFrameTrackingNumberInformation.
    /// </summary>
    private long? frameTrackingNumber_ = null;
    private int frameTrackingNumberRelativeOffset_ = 0;
    #endregion

    #region TimeStamps
    /// <summary>
    /// Start and end stamps are read as 8-byte integers at offsets sized from the stamps' bit
    /// depths.
    /// </summary>
    private long? exposureStartedTimeStamp_ = null;
    private int exposureStartedTimeStampRelativeOffset_ = 0;

    private long? exposureEndedTimeStamp_ = null;
    private int exposureEndedTimeStampRelativeOffset_ = 0;
    #endregion




    /// <summary>
    /// Points at the same reader object as _DataReader after ReadInputFileInfo; CloseInputFile
    /// clears both.
    /// </summary>
    private SpeReader _SpeReader;
    private DataReader _DataReader;

    internal event EventHandler<EditSpeXmlEventArgs> EditSpeXml;
  }
}
