using System;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Indicates the constraint scope, which can be dependent or independent.
    /// </summary>
    public enum ConstraintScope
    {
        /// <summary>
        /// Constraint scope has not been set or initialised.
        /// </summary>
        UninitializedEnum = 0,

        /// <summary>
        /// Constraint applies to a setting element in isolation.
        /// </summary>
        Independent,

        /// <summary>
        /// Constraint applies to a setting element relative to other setting elements.
        /// </summary>
        Dependent
    }


    /// <summary>
    /// Indicates the constraint severity
    /// </summary>
    public enum ConstraintSeverity
    {
        /// <summary>
        /// Constraint severity has not been set or initialised.
        /// </summary>
        UninitializedEnum = 0,

        /// <summary>
        /// The severity of this constraint is equivalent to an error.
        /// </summary>
        Error,

        /// <summary>
        /// The severity of this constraint is equivalent to a warning.
        /// </summary>
        Warning
    }

    /// <summary>
    /// Defines image transformation.
    /// </summary>
    [Flags]
    public enum Orientation
    {
        /// <summary>
        /// No transformation has been applied.
        /// </summary>
        Normal = 0,  
      
        /// <summary>
        /// Image is flipped horizontally.
        /// </summary>
        FlipHorizontal = 1,
      
        /// <summary>
        /// Image is flipped vertically.
        /// </summary>
        FlipVertical = 2,

        /// <summary>
        /// Image rotated counter clockwise by 180 degrees.
        /// </summary>
        Rotate = 4
    }

    /// <summary>
    /// Rules that are implemented among the ROIs and Readout enums in the AddRegionsOfInterest method 
    /// </summary>
    [Flags]
    public enum RoisConstraintRulesMask
    {
        /// <summary>
        /// Bit flags for the rules checked when regions are added; combine them, e.g.
        /// XBinningAlignment | YBinningAlignment = 3.
        /// </summary>
        None = 0,
        XBinningAlignment = 1,
        YBinningAlignment = 2,
        /// <summary>
        /// A separate bit from the two alignment rules, so it can be checked on its own or with
        /// them.
        /// </summary>
        CenterSymmetry = 4
    }
}
