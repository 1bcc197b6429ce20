using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using MediaCy.IQL.Engine;
using TorleTo.DataProcessing.Setting;
using TorleTo.DataStorage;
using TorleTo.SupportServices.Validation;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing
{
  /// <summary>
  /// Frame range, formula and input format shared by the formula post process and its validator.
  /// </summary>
  public class FormulaPostProcessVariables
  {
    /// <summary>
    /// Zero based stating frame to accumulate.  If accumulations > 1, then these are the starting frames.  Defaults to first frame.
    /// </summary>
    public long StartingFrame { get; set; }

    /// <summary>
    /// Zero based ending frame to accumulate.  If accumulations > 1, these are the ending frames.  Default to last frame.
    /// </summary>
    public long EndingFrame { get; set; }

    /// <summary>
    /// Input file format
    /// </summary>
    public RouteDataFormat InputFileFormat { get; set; }

    /// <summary>
    /// Formula string to compile and run on input data
    /// </summary>
    public string FormulaString { get; set; }

    /// <summary>
    /// Zero based frame to preview.  If accumulations > 1, these are the ending frames used for preview.  Default to same as ending frame.
    /// </summary>
    public long PreviewFrame { get; set; }
  }

  /// <summary>
  /// Validates the formula against the input format and the frame count taken from the shared
  /// variables.
  /// </summary>
  public class FormulaPostProcessValidator : ProcessValidatorBase
  {
    private FormulaPostProcessVariables variables_;
    public FormulaPostProcessValidator(FormulaPostProcessVariables variables) : base( "FormulaPostProcess" )
    {
      variables_ = variables;
    }
    public override ValidationResults Validate()
    {
    	validator_.InputFrameFormat = variables_.InputFileFormat.FrameFormat;
			validator_.InputSensorFormat = variables_.InputFileFormat.SensorFormat;
      // The range is inclusive, so start 0 and end 9 give 10 frames.
      validator_.InputFrameCount = (variables_.EndingFrame - variables_.StartingFrame + 1);
      FormulaValidator formulaCheck = new FormulaValidator(validator_);
      StringFormulaValidationFailure failure = formulaCheck.Validate(variables_.FormulaString, true, true);
      // A process failure is reported before a syntax failure when both are present.
      if (failure != null && failure.DataProcessFailure != null)
      {
        return new ValidationResults(false, Errors.FormulaBadProcess, Warnings.None);
      }
      if (failure != null && failure.SyntaxFailure != null)
      {
        return new ValidationResults(false, Errors.FormulaBadSyntax, Warnings.None);
      }
      return new ValidationResults(true, Errors.None, Warnings.None);
    }
    /// <summary>
    /// Returns the raw failure for display, and uses different validation flags from Validate().
    /// </summary>
    public StringFormulaValidationFailure Validate(string formula)
    {
    	validator_.InputFrameFormat = variables_.InputFileFormat.FrameFormat;
			validator_.InputSensorFormat = variables_.InputFileFormat.SensorFormat;
      validator_.InputFrameCount = (variables_.EndingFrame - variables_.StartingFrame + 1);
      FormulaValidator formulaCheck = new FormulaValidator(validator_);
      return formulaCheck.Validate(formula, false, true);
    }
    private DataProcessValidator validator_ = new DataProcessValidator();
  }

  /// <summary>
  /// Post process that compiles the user formula, runs it on a route over a frame range, and adds a
  /// history node to the output.
  /// </summary>
  public class FormulaPostProcess : PostProcessBase
  {
    private FormulaPostProcessVariables variables_;
    private FormulaPostProcessValidator formulaPostProcessValidator_;
    private bool processAllFrames_ = false;

    #region Public Properties

    public FormulaPostProcessVariables Variables
    {
      get { return variables_; }
    }

    #endregion

    public StringFormulaValidationFailure Validate(string formula)
    {
      return formulaPostProcessValidator_.Validate(formula);
    }

    /// <summary>
    /// Sets the route input and the validator variables to the same format, so validation sees what
    /// will run.
    /// </summary>
    public void SetInputFormat(FrameDataFormat frameFormat, SensorDataFormat sensorFormat)
    {
      RouteDataFormat format = new RouteDataFormat( frameFormat, FrameFlow.Normal, sensorFormat);
      PostProcessEngine_.Router.Route.InputFormat = format;
      variables_.InputFileFormat = format;
    }

    public FormulaPostProcess() : base( "FormulaCalculation" )
    {
		variables_ = new FormulaPostProcessVariables();
        formulaPostProcessValidator_ = new FormulaPostProcessValidator(variables_);
		Validator_ = formulaPostProcessValidator_;
    }

    #region Overrides

    /// <summary>
    /// Records the all-frames flag that OnLoad reads, so validation must happen before load.
    /// </summary>
    protected override ValidationResults OnValidate(bool allFrames)
    {
      processAllFrames_ = allFrames;
    	return formulaPostProcessValidator_.Validate();
    }

    protected override void OnLoad()
    {
      // Step 2: Create a DataProcessWorker with the formula valuable.
      DataProcessFormula formula = formulaParser_.CompileToFormula( variables_.FormulaString );
      formulaProcessWorker_.Value = formula;

      // Step 3: Add the DataProcessWorker to a Route which automatically manages the data flow and streamlines data processing.
      PostProcessEngine_.Router.Route.Add( formulaProcessWorker_ );

      // Step 4: Get the route output frame flow to get the number of frames and skips the route will create for the post process and set the input postprocess block values.
      FrameFlow outLoopFrameFLow = PostProcessEngine_.Router.Route.OutputFormat.FrameFlow;
      inputFilePostProcess_.Accumulations = outLoopFrameFLow.InputFrames ?? 1;
      inputFilePostProcess_.InitialSkips = outLoopFrameFLow.InitialSkipFrames ?? 0;
      // With all frames, reading goes from StartingFrame up to EndingFrame+1, the count taken from
      // frame zero.
      if (processAllFrames_)
      {
        inputFilePostProcess_.StartFrame = variables_.StartingFrame;
        inputFilePostProcess_.FramesToStore = variables_.EndingFrame + 1;
      }else
      {
        // Preview starts early enough to cover skips and accumulations ending at PreviewFrame,
        // clamped to 0: preview 10, skips 2 and inputs 3 give start 6 and 11 stored.
        startAt_ = Math.Max( variables_.PreviewFrame - (outLoopFrameFLow.InitialSkipFrames ?? 0) - ((outLoopFrameFLow.InputFrames ?? 1) - 1), 0);
        inputFilePostProcess_.StartFrame = startAt_;
        inputFilePostProcess_.FramesToStore = startAt_+ (outLoopFrameFLow.InitialSkipFrames ?? 0) + (outLoopFrameFLow.InputFrames ?? 1);
      }
      // Step 5: ---
      // Nothing needs to be done in this post process for the output block.

      // Step 6: ---
      // Nothing needs to be done in this post process for the info.

      outputFilePostProcess_.PostProcess = this;


      this.DataModified = CreateHistoryString();
    }

	  /// <summary>
	  /// Builds a DataModified node holding the user, the time, the formula lines and the one-based
	  /// frame range, stored under "##ADDNODES##".
	  /// </summary>
	  private Dictionary<string, object> CreateHistoryString()
	  {
	    Dictionary<string, object> history = new Dictionary<string, object>();
      //formula
    	string[] formulaLines = Variables.FormulaString.Split(new[] { "\\n", "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
      XmlDocument document = new XmlDocument();
      XmlElement modified = document.CreateElement("DataModified", "http://www.vendor.example/spe/2009");
      string user = Environment.UserName;
      // Strips any domain prefix; with no backslash, LastIndexOf gives -1 and the whole name is
      // kept.
      int slashIndex = user.LastIndexOf('\\');
	    user = user.Substring(slashIndex + 1);
      modified.SetAttribute("user", user);
      string date = XmlConvert.ToString(DateTimeOffset.Now);
      modified.SetAttribute("date", date);
      XmlElement dataProcessNode = document.CreateElement(Name, "http://www.vendor.example/spe/2009");
      XmlElement lineseq = document.CreateElement("Formula", "http://www.instrument-vendor.example/experiment/2009");
      XmlAttribute attr = document.CreateAttribute("count");
      attr.Value = XmlConvert.ToString(formulaLines.Length);
      lineseq.Attributes.Append(attr);
      foreach (string line in formulaLines)
      {
        XmlElement lineElement = document.CreateElement("FormulaLine", "http://www.instrument-vendor.example/experiment/2009");
        lineElement.InnerText = line;
        lineseq.AppendChild(lineElement);
      }//dataselection
      XmlElement frameRange = document.CreateElement("DataSelection", "http://www.vendor.example/spe/2009");
      // The stored frame numbers are one-based, while the variables are zero-based.
      frameRange.SetAttribute("frameStart", XmlConvert.ToString(Variables.StartingFrame+1));
      frameRange.SetAttribute("frameEnd", XmlConvert.ToString(Variables.EndingFrame+1));

	    document.AppendChild(modified);
	    modified.AppendChild( dataProcessNode );
      dataProcessNode.AppendChild(lineseq);
	    dataProcessNode.AppendChild(frameRange);
	    history.Add("##ADDNODES##", document);
      return history;
	  }

    protected override void OnCompleted( object sender, AsyncCompletedEventArgs e )
    {
    }
    #endregion

    #region Private Members

    // Step 1: Create the FormulaParser and FormulaProcessWorker to run the formula inside the driver thread.
    private FormulaParser formulaParser_ = new FormulaParser();
    private DataProcessWorker formulaProcessWorker_ = new DataProcessWorker();

    #endregion
  }
}
