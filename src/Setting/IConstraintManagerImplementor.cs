using System;
using System.Collections.ObjectModel;
using TorleTo.SensingDevices;
using TorleTo.SupportServices.Validation;
using MediaCy.IQL.Engine;
using TorleTo.DataStorage;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// The constraint manager implementor interface.
    /// </summary>
    /// <typeparam name="C">Constraint generic type</typeparam>
    /// <typeparam name="T">The data type of the value the constraint implementing valdidate.</typeparam>
    public interface IConstraintManagerImplementor<C, T> 
        where C : Constraint<T> 
    {
        /// <summary>
        /// Collection of Constraints associated with the setting.
        /// </summary>
        ReadOnlyCollection<C> Constraints { get; }

        /// <summary>
        /// Occurs when a dependent constraint changes.
        /// </summary>
        event EventHandler<PropertyChangedEventArgs<C>> DependentConstraintChanged;

        /// <summary>
        /// Gets the tightest constraints.
        /// </summary>
        /// <value>The tightest constraint.</value>
        C TightestConstraint { get; }

        /// <summary>
        /// Gets the tightest error constraint.
        /// </summary>
        /// <value>The tightest error constraint.</value>
        C TightestErrorConstraint { get; }

        /// <summary>
        /// Gets the loosest error constraint.
        /// </summary>
        /// <value>The loosest error constraint.</value>
        C LoosestErrorConstraint { get; }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        void Dispose();
    }
}
