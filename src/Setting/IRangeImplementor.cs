using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// This interface must be implemented to derive from
    /// the proper base class of the DataProcess type used.
    /// This is the <see cref="T:TorleTo.Setting.RangeSetting"/> interface
    /// supporting a single data values of type "T" in the application domain
    /// at both hardware  and software samples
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
    public interface IRangeImplementor<T>
        where T : struct
    {
        /// <summary>
        /// Gets the current setting value.
        /// </summary>
        /// <value>The current value.</value>
        T Value { get; set; }

        /// <summary>
        /// Values the changed.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<T>> TypedValueChanged;
       
        /// <summary>
        /// Occurs when [dependence typed value changed].
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence;

        /// <summary>
        /// Gets a value indicating whether this instance is relevant.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is relevant; otherwise, <c>false</c>.
        /// </value>
        bool IsRelevant { get; }

        /// <summary>
        /// Occurs when the value of IsRelevant changes.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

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
}
