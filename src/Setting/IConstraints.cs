using System;
using System.Collections.ObjectModel;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;


namespace TorleTo.DataProcessing.Setting
{
    #region IRangeConstraint
    /// <summary>
    /// The interface IRangeConstraint implements constraintsins a setting returning if given a value is valid or not.
    /// The interface defines the  methods IsValid which all
    /// constraints eligible to define the IsValid method
    /// </summary>
    /// <typeparam name="T">The data type of the value the constraint implementing must valdidate.</typeparam>
    public interface IRangeConstraintImplementor<T> 
    {
        /// <summary>
        /// Gets the  constraint minimum value.
        /// </summary>
        /// <value>The  minimum value.</value>
        T GetMinimum { get; }

        /// <summary>
        /// Gets the  constraint maximum value.
        /// </summary>
        /// <value>The  maximum value.</value>
        T GetMaximum { get; }

        /// <summary>
        /// Gets minimum incremental of the constraint.
        /// </summary>
        /// <value>The  increment.</value>
        T GetIncrement { get; }

        /// <summary>
        /// Gets value indicating is the constraint empty (the minimum equals the maximum
        /// and no incremental).
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        bool IsEmptySet { get; }

        /// <summary>
        /// Gets the constraint excluded values.
        /// </summary>
        /// <value>The  excluded values.</value>
        ReadOnlyCollection<T> GetExcludedValues { get; }

        /// <summary>
        /// Gets the constraint outlying values.
        /// </summary>
        /// <value>The  loose outlying.</value>
        ReadOnlyCollection<T> GetOutlyingValues { get; }

        /// <summary>
        /// Determines whether the specified value is valid.
        /// As implemented by all specified constraint types.
        /// </summary>
        /// <param name="value">The value to be tested.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        bool IsValid(T value);
    }
    #endregion IRangeConstraint

    #region IPathConstraintImplementor
    /// <summary>
    /// The interface Path Constraint Implementor implements constraints defined
    /// for setting returning a PathValidator instance.
    /// </summary>
    public interface IPathConstraintImplementor : IStringConstraintImplementor
    {

        /// <summary>
        /// Gets a value indicating whether this implementor handles full paths.
        /// </summary>
        /// <value><c>true</c> if this instance is full path; otherwise, <c>false</c>.</value>
        bool IsFullPath { get; }

        /// <summary>
        /// Gets a value indicating whether  this implementor handles file name can be used 
        /// with the default folder.
        /// </summary>
        /// <value><c>true</c> if setting is directory; otherwise, <c>false</c>.</value>
        bool IsDirectory { get; }

        /// <summary>
        /// Gets a value indicating whether this implementor handles file name.
        /// </summary>
        /// <value><c>true</c> if this instance is file name; otherwise, <c>false</c>.</value>
        bool IsFileName { get; }

        /// <summary>
        /// Gets the path validator.
        /// </summary>
        /// <value>The validator.</value>
        PathValidator PathValidator { get; }
    }
    #endregion IPathConstraintImplementor

    #region IStringConstraintImplementor
    /// <summary>
    /// The interface String Constraint Implementor implements constraints defined
    /// for setting of <see cref="T:System.String"/> 
    /// </summary>
    public interface IStringConstraintImplementor
    {
        /// <summary>
        /// Determines whether the specified value is valid.
        /// </summary>
        /// <param name="value">The <see cref="T:System.String"/> to be tested. 
        /// String can be empty.</param>
        /// <returns>
        /// 	<c>true</c> if the specified value is valid; otherwise, <c>false</c>.
        /// </returns>
        bool IsValid(string value);

        /// <summary>
        /// Gets a value indicating whether this setting characters are case sensitive.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if case sensitive; otherwise, <c>false</c>.
        /// </value>
        bool IsCaseSensitive { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can be empty.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can be empty; otherwise, <c>false</c>.
        /// </value>
        bool CanBeEmpty { get; }

        /// <summary>
        /// Gets the characters not allowed in the value.
        /// </summary>
        /// <value>The invalid characters.</value>
        ReadOnlyCollection<char> InvalidCharacters { get; }
    }
    #endregion IStringConstraintImplementor

    #region IDataProcessInputFileConstraint
    /// <summary>
    /// Combines the path and string constraints with validation of an input file given by its full
    /// path.
    /// </summary>
    public interface IDataProcessInputFileConstraintImplementor : IPathConstraintImplementor, IStringConstraintImplementor
    {
        /// <summary>
        /// Returns the failure found for the file at fullPath.
        /// </summary>
        DataProcessValidationFailure ValidateInputFile(string fullPath);
    }
    #endregion IDataProcessInputFileConstraint

    #region IFormulaConstraintImplementor
    /// <summary>
    /// The interface Formula Constraint Implementor implements constraints defined
    /// for setting holding a formula.
    /// </summary>
    public interface IFormulaConstraintImplementor : IStringConstraintImplementor
    {
        /// <summary>
        /// Validates the formula.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <returns>The validation failure of the formula.</returns>
        StringFormulaValidationFailure ValidateFormula(string formula);

        /// <summary>
        /// Gets the format of the input data.
        /// </summary>
        /// <value>The format of the input.</value>
        FrameDataFormat InputFormat { get; }

    }
    #endregion IFormulaConstraintImplementor
}
