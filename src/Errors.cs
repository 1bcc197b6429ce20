using System;

namespace TorleTo.DataProcessing
{
  /// <summary>
  /// Error flags
  /// </summary>
  [Flags]
  [System.Reflection.Obfuscation(ApplyToMembers=true, Feature="btrplk")]
  public enum Errors
  {
    /// <summary>
    /// Each error is one bit, so several can be returned together, and values must stay unique
    /// powers of two.
    /// </summary>
    None = 0x0000000,
    /// <summary>
    /// Non-empty file name has been assigned (not related to name error)
    /// </summary>
    FileName = 1 << 0,
    /// <summary>
    /// Non-permitted file name extension
    /// </summary>
    FileExtension = 1 << 1,
    /// <summary>
    /// File doestn't exist
    /// </summary>
    FileDoesNotExist = 1 << 2,
    /// <summary>
    /// Region Format of saved file are not all the same.
    /// </summary>
    NoRegions = 1 << 3,
    /// <summary>
    /// Region Formats for two or more files don't match
    /// </summary>
    RegionNotEqual = 1 << 4,
    /// <summary>
    /// Orientation data for two or more files doesn't match
    /// </summary>
    OrientationNotEqual = 1 << 5,
    /// <summary>
    /// Saved blemish file(either bad map or bad header)
    /// </summary>
    BadBlemishFile = 1 << 6,
    /// <summary>
    /// accumulations must equal to the ending frame - starting frame
    /// </summary>
    IncorrectAccumulationValue = 1 << 7,
    /// <summary>
    /// This error is not used in the writing of header post-processes.
    /// </summary>
    FrameDoesNotExist = 1 << 8,
    /// <summary>
    /// A catch for any HeaderPostException that is not handled in a validator.
    /// </summary>
    ApplicationException = 1 << 9,
    /// <summary>
    /// Our bad input processing rule is that if we don't know how to behave we don't want to write incomplete data, so we
    /// bail out.  This occurs if the input file is not available for processing, but the user wserts it can be simply by
    /// using check boxes.
    /// </summary>
    BadInputParameters = 1 << 10,
    /// <summary>
    /// Write header operations can only work with MP data (version 3.0)!  This error is only used by the writing header
    /// post-processes as a catch all for various operations that require at least a MP file such as reading the acquisition
    /// date.
    /// </summary>
    IncorrectVersion = 1 << 11,
    /// <summary>
    /// Folder chosen by the user does not exist.
    /// </summary>
    FolderDoesNotExist = 1 << 12,
    /// <summary>
    /// Feature supported for full resoulution only.  This error is thrown when a selected read-out mode does not support the requested
    /// operation (selecting other than full resolution active area).
    /// </summary>
    InvalidActiveArea = 1 << 13,
    /// <summary>
    /// Writing permissions are not granted for the selected folder or file.
    /// </summary>
		AccessRights = 1 << 14,
		/// <summary>
		/// Formula failed prior to processing during validation.
		/// </summary>
		FormulaBadProcess = 1 << 15,
		/// <summary>
		/// Formula failed parsing or compiling during validation.
		/// </summary>
		FormulaBadSyntax = 1 << 16,
		RotationRegionNotEqual = 1 << 17,
		RegionBetweenDirectionNotMatch = 1 << 18
  }

}
