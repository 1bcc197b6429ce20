using TorleTo.SensingDevices;
using System;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// A setting holding a collection of regions of interest, with the same relevance, access and
    /// change events as the other setting implementors.
    /// </summary>
    public interface IRegionOfInterestImplementor
    {
        /// <summary>
        /// Get the RegionOfInterestCollection object.
        /// </summary>
        /// <value>The region of interest value.</value>
        RegionOfInterestCollection Value { get; set; }

        /// <summary>
        /// Occurs When the value changes
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> TypedValueChanged;

        /// <summary>
        /// Dependence notification that the value changed
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> TypedValueChangedForDependence;

        /// <summary>
        /// Gets a value indicating whether this instance is relevant.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is relevant; otherwise, <c>false</c>.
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
