using System;

namespace TorleTo.DataProcessing
{
  /// <summary>
  /// Flags that can be combined, for example RotatedClockwise | FlippedHorizontally is 5.
  /// </summary>
  [Flags]
  public enum PostProcessOrientation
  {
    /// <summary>
    /// Post-processed image is not oriented differently than original acquired image.
    /// </summary>
    Normal = 0,

    /// <summary>
    /// Post-processed image is rotated clockwise by 90 degrees.
    /// </summary>
    RotatedClockwise = 4,

    /// <summary>
    /// Post-processed image is flipped across its vertical axis.
    /// </summary>
    FlippedHorizontally = 1,

    /// <summary>
    /// Post-processed image is flipped across its horizontal axis.
    /// </summary>
    FlippedVertically = 2,
  }

  /// <summary>
  /// The zero value marks an unset field, so new members must be added after it.
  /// </summary>
  public enum OperatorAxes
  {
    /// <summary>
    /// OperatorAxes is uninitialized.
    /// </summary>
    UninitializedEnum = 0, // for compatibility, this should remain uninitalized

    /// <summary>
    /// Axes are not a factor (e.g., for background subtraction with no shift correction)
    /// </summary>
    None,

    /// <summary>
    /// Shift or add along the x-axis
    /// </summary>
    X,

    /// <summary>
    /// Shift or add along the y-axis
    /// </summary>
    Y,

    /// <summary>
    /// Shift or add along the z-axis
    /// </summary>
    Z,

    /// <summary>
    /// Shift or add along the x- and y-axes
    /// </summary>
    XY,

    /// <summary>
    /// Shift or add along the x- and z-axes
    /// </summary>
    XZ,

    /// <summary>
    /// Shift or add along the y- and z-axes
    /// </summary>
    YZ,

    /// <summary>
    /// Shift or add along the x-, y-, and z-axes
    /// </summary>
    XYZ

  }

  /// <summary>
  /// Tells whether a run is a TryIt preview or a full DoIt.
  /// </summary>
  enum ModeOfAcquire
  {
    None,
    TryIt,
    DoIt
  }

  /// <summary>
  /// Defines the current state of the post-processing.
  /// </summary>
  public enum PostProcessingState
  {
    /// <summary>
    /// Post-processing is uninitialized.
    /// </summary>
    UninitializedEnum = 0, // for compatibility, this should remain uninitalized

    /// <summary>
    /// Post-processing is not operating at the present moment.
    /// </summary>
    None,

    /// <summary>
    /// Post-processing is ready to do some work.
    /// </summary>
    Ready,

    /// <summary>
    /// Post-processing is busy doing a try-it.
    /// </summary>
    BusyTryIt,

    /// <summary>
    /// Post-processing is busy doing a do-it.
    /// </summary>
    BusyDoIt,

    /// <summary>
    /// Post-processing has made a request to cancel.
    /// </summary>
    CancelRequest,

    /// <summary>
    /// Post-processing has been canceled.
    /// </summary>
    CancelDone,

    /// <summary>
    /// Post-processing is complete.
    /// </summary>
    CompletedPostProcess,

    /// <summary>
    /// Post-processing has thrown an exception.
    /// </summary>
    Exception,

    /// <summary>
    /// Post-processing is Canceled
    /// </summary>
    Cancel
  }

	public interface IPPReferenceFile
  {
    /// <summary>
    /// Gets or sets the defect map to use at runtime.
    /// </summary>
    string ReferenceFileName { get; set; }
  }

  /// <summary>
  /// The name says long, but the fields are 32-bit ints.
  /// </summary>
  public struct LongPoint3D
  {
    public int x;
    public int y;
    public int z;
  }

	internal enum RoiPrespective
	{
		None,
		Worker,
		File
	}
}
