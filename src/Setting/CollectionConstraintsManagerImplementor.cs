/*
 * Builds a fixed set of three collection constraints over a given list of allowed values and
 * exposes them through the constraint-manager interface. The constructor stores the name and
 * collection and builds the constraints at once, so every property is set when construction
 * finishes, and nothing in the class assigns them again.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TorleTo.DataProcessing.Setting;
using TorleTo.SensingDevices;

#endregion

namespace TorleTo.DataProcessing.Setting
{
  public class CollectionConstraintsManagerImplementor<T> : IConstraintManagerImplementor<CollectionConstraint<T>, T>
  {
    /// <summary>
    /// Holds the three constraints in build order: the warning constraint first, then the tightest
    /// and the loosest error constraints.
    /// </summary>
    private ReadOnlyCollection<CollectionConstraint<T>> Constraints_;
    private CollectionConstraint<T> TightestConstraint_;
    private CollectionConstraint<T> TightestErrorConstraint_;
    private CollectionConstraint<T> LoosestErrorConstraint_;
    private readonly ReadOnlyCollection<T> dataTypeCollection_;

    private string SettingName_;

    #region IConstraintManagerImplementor<CollectionConstraint<T>,T> Members


    public CollectionConstraintsManagerImplementor(
      string name,
      ReadOnlyCollection<T> collection )
    {
      SettingName_ = name;
      dataTypeCollection_ = collection;
      BuildConstraints( dataTypeCollection_ );
    }

    public ReadOnlyCollection<CollectionConstraint<T>> Constraints
    {
      get { return Constraints_; }
    }

    public CollectionConstraint<T> TightestConstraint
    {
      get { return TightestConstraint_; }
    }

    public CollectionConstraint<T> TightestErrorConstraint
    {
      get { return TightestErrorConstraint_; }
    }

    public CollectionConstraint<T> LoosestErrorConstraint
    {
      get { return LoosestErrorConstraint_; }
    }

    #endregion

    #region Dependent constraint change

    public event EventHandler<PropertyChangedEventArgs<CollectionConstraint<T>>> DependentConstraintChanged;

    #endregion

    #region Constraint Building
    /// <summary>
    /// Empty because the class subscribes to nothing and holds no disposable resources.
    /// </summary>
    public void Dispose()
    {
    }


    private void BuildConstraints(
      ReadOnlyCollection<T> dataTypeCollection )
    {
      var constraints = new List<CollectionConstraint<T>>();
      // All three constraints are Independent and share the same collection, so they differ only
      // in severity, one Warning and two Error; the tightest and loosest error constraints are
      // built identically here.
      TightestConstraint_ = new CollectionConstraint<T>(
        ConstraintScope.Independent,
        ConstraintSeverity.Warning, 
        dataTypeCollection );
      constraints.Add( TightestConstraint_ );

      TightestErrorConstraint_ =
        new CollectionConstraint<T>(
        ConstraintScope.Independent,
        ConstraintSeverity.Error,
        dataTypeCollection );
      constraints.Add( TightestErrorConstraint_ );

      LoosestErrorConstraint_ =
        new CollectionConstraint<T>(
        ConstraintScope.Independent,
        ConstraintSeverity.Error,
        dataTypeCollection );
      constraints.Add( LoosestErrorConstraint_ );

      Constraints_ = new ReadOnlyCollection<CollectionConstraint<T>>( constraints );
    }
    #endregion
  }
}
