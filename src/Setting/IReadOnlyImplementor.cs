using System;
using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// This interface must be implemented to derive from
    /// the proper base class of the DataProcess type used.
    /// </summary>
    public interface IReadOnlyImplementor<T>
    {
        /// <summary>
        /// Gets the current setting value.
        /// </summary>
        /// <value>The current value.</value>
        T Value { get; }

        /// <summary>
        /// Values the changed.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<T>> ValueChanged;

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
        /// Occurs when the value of IsRelevant changes
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        /// <summary>
        /// Gets the access.
        /// </summary>
        /// <value>The access.</value>
        ValueAccess Access { get; }

        /// <summary>
        /// Gets the setting collection dynamics.
        /// </summary>
        /// <value>The dynamics.</value>
        SettingDynamics Dynamics { get; }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        void Dispose();
    }
}
