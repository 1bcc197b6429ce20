using TorleTo.SensingDevices;
using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// A string setting that can be set asynchronously and cancelled; IsBusy stays true while a set
    /// or a cancel is still in progress.
    /// </summary>
    public interface IStringImplementor
    {
        /// <summary>
        /// Gets the value of the setting
        /// </summary>
        /// <value>The string setting value.</value>
        string Value { get; set; }

        /// <summary>
        /// Cancels the operation in progress.
        /// </summary>
        void Cancel();

        /// <summary>
        /// Gets a value indicating whether this instance is relevant.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is relevant; otherwise, <c>false</c>.
        /// </value>
        bool IsRelevant { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can be set async.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can be set async; otherwise, <c>false</c>.
        /// </value>
        bool CanSetValueAsync { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can be set to allow online data access.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can be set online; otherwise, <c>false</c>.
        /// </value>
        bool CanSetValueOnline { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can cancel a current operation.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can cancel; otherwise, <c>false</c>.
        /// </value>
        bool CanCancel { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is busy completing a Cancel or Set.
        /// </summary>
        /// <value><c>true</c> if the instance is still working; otherwise, <c>false</c>.</value>
        bool IsBusy { get; }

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
        /// Raised after the property value has been set.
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
        /// Disposes this instance.
        /// </summary>
        void Dispose();
    }
}
