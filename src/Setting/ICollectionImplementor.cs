using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// This interface must be implemented to derive from
    /// the proper base class of the DataProcess type used.
    /// </summary>
    public interface ICollectionImplementor<T> 
    {
        /// <summary>
        /// Gets the current setting value.
        /// </summary>
        /// <value>The current value.</value>
        T Value { get; set; }

        /// <summary>
        /// Sets the value async.
        /// </summary>
        /// <value>The Typed value async.</value>
        T SetValueAsync { set; }

        /// <summary>
        /// Gets a value indicating whether this instance is relevant.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is relevant; otherwise, <c>false</c>.
        /// </value>
        bool IsRelevant { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can set value online.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can set value online; otherwise, <c>false</c>.
        /// </value>
        bool CanSetValueOnline { get; }

        /// <summary>
        /// Gets a value indicating whether this instance can set value aynscronously.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance can set value aynscronously; otherwise, <c>false</c>.
        /// </value>
        bool CanSetValueAsync { get; }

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
        /// Typed values the changed.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<T>> TypedValueChanged;

        /// <summary>
        /// Occurs when [dependence Typed value changed].
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence;

        /// <summary>
        /// Occurs when the value of IsRelevant changes
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged;

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        void Dispose();
    }
}
