using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// This <see cref="T:TorleTo.Setting.RangeSetting"/> interface
    /// is supporting a single <see cref="T:System.String" /> 
    /// value of setting in a <see cref="T:DataProcess"/>.
    /// Unlimited as to the ranges of values it can sample.
    /// Used for only for text...
    /// </summary>
    /// <remarks>
    /// All hardware and software data are accessed in this common formats
    /// regardless of how they are formatted in the device driver, disk or some other.
    /// The setting instance returns hardware data with a public interface which
    /// returns them as if the sample has been read form the an application's storage
    /// with no device interference or buffering.
    /// When the sample is read from hardware not only all data is available, but also
    /// the sample hardware and application constraints are available.
    /// Both sample constraints are accessed through the same interface.
    /// The same public interface used to read hardware samples is 
    /// also used to read Windows Settings stored data.
    /// <para>
    /// The <see cref="T:TorleTo.Setting.SettingSample"/> formats the readings from the storage in ranges sample types
    /// valid in this test variation using as little resources possible.
    /// There are several sample types to match the different combinations of 
    /// minimum, maximum, increment and and discrete values of the readings.
    /// </para>
    /// </remarks>
    public interface IDataProcessImplementor 
    {
        /// <summary>
        /// Gets the current setting value.
        /// </summary>
        /// <value>The current value.</value>
        string Value { get; set; }

        /// <summary>
        /// Values the changed.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<string>> TypedValueChanged;
       
        /// <summary>
        /// Occurs when [dependence typed value changed].
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<string>> TypedValueChangedForDependence;

        /// <summary>
        /// Occurs when the value of IsRelevant changes.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        /// <summary>
        /// Gets a value indicating whether this instance is relevant.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is relevant; otherwise, <c>false</c>.
        /// </value>
        bool IsRelevant { get; }

        /// <summary>
        /// Gets the access.
        /// </summary>
        /// <value>The access.</value>
        ValueAccess Access { get; }

        /// <summary>
        /// Gets the setting dynamics mask.
        /// </summary>
        /// <value>The dynamics.</value>
        SettingDynamics Dynamics { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can set value online.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can set value online; otherwise, <c>false</c>.
        /// </value>
        bool CanSetValueOnline { get; }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        void Dispose();
    }

    /// <summary>
    /// A string setting for an input file that may also carry a default file name; read
    /// DefaultValue only when HasDefaultValue is true.
    /// </summary>
    public interface IDataProcessInputFileSettingImplementor :
        IStringImplementor
    {
        /// <summary>
        /// Get the default value for the input file name
        /// </summary>
        string DefaultValue { get; }

        /// <summary>
        /// Gets a value indicating whether this instance has default value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has default value; otherwise, <c>false</c>.
        /// </value>
        bool HasDefaultValue { get; }
    }
}
