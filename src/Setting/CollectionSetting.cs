/*
 * Exposes a collection-valued setting by delegating value, relevance, access and dynamics to an
 * ICollectionImplementor, and validation to a ConstraintManager of CollectionConstraint. Each
 * public event is forwarded lazily: the first subscriber attaches a private handler to the
 * implementor or constraint manager, and the last one detaches it, all under locker_. For
 * ValueChanged and ConstraintChanged, the base class reports its own boxed listeners through the
 * ListenersPresent overrides, and flags keep one upstream subscription shared by typed and boxed
 * listeners. Each forwarding handler re-raises to typed listeners with this setting as sender,
 * then calls the matching base Fire method.
 */
using System;
using MediaCy.IQL.ObjectManager;

namespace TorleTo.DataProcessing.Setting
{    
    public class CollectionSetting<T> : ReadWriteSetting<T>
    {
        readonly ICollectionImplementor<T> implementor_;
        readonly ConstraintManager<CollectionConstraint<T>, T> constraintManager_;

        /// <summary>
        /// Set by the ListenersPresent overrides. True while the base class has boxed listeners,
        /// which keeps the upstream subscription alive after the last typed listener is removed.
        /// </summary>
        bool objectBaseClassListening_ = false;
        bool constraintBaseClassListening_ = false;

        event EventHandler<PropertyChangedEventArgs<T>> valueChanged_;
        public override event EventHandler<PropertyChangedEventArgs<T>> ValueChanged
        {
            add
            {
                lock (locker_)
                {
                    // Example: adding typed listener A with no boxed listeners subscribes. Boxed
                    // listeners then arrive and only set the flag. Removing A keeps the
                    // subscription because the flag is true. When the boxed listeners leave while
                    // valueChanged_ is null, ValueChangedListenersPresent(false) unsubscribes.
                    if ((valueChanged_ == null) && (objectBaseClassListening_ == false))
                    {
                        implementor_.TypedValueChanged += OnValueChanged;
                    }

                    valueChanged_ += value;
                }
            }

            remove
            {
                lock (locker_)
                {
                    valueChanged_ -= value;

                    // Unsubscribe only when neither typed nor boxed listeners remain, so
                    // OnValueChanged stays attached as long as either side listens.
                    if ((valueChanged_ == null) && (objectBaseClassListening_ == false))
                    {
                        implementor_.TypedValueChanged -= OnValueChanged;
                    }
                }
            }
        }

        event EventHandler<PropertyChangedEventArgs<T>> typedValueChangedForDependence_;
        public override event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence
        {
            add
            {
                lock (locker_)
                {
                    // Unlike ValueChanged there is no base-class flag here, so
                    // OnTypedValueChangedForDependence, and with it
                    // FireTypedValueChangedForDependence, runs only while this event has at least
                    // one typed subscriber.
                    if (typedValueChangedForDependence_ == null)
                    {
                        implementor_.TypedValueChangedForDependence += OnTypedValueChangedForDependence;
                    }

                    typedValueChangedForDependence_ += value;
                }
            }

            remove
            {
                lock (locker_)
                {
                    typedValueChangedForDependence_ -= value;

                    if (typedValueChangedForDependence_ == null)
                    {
                        implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence;
                    }
                }
            }
        }

        event EventHandler<PropertyChangedEventArgs<CollectionConstraint<T>>> constraintChanged_;
        public event EventHandler<PropertyChangedEventArgs<CollectionConstraint<T>>> ConstraintChanged
        {
            add
            {
                lock (locker_)
                {
                    // Mirrors ValueChanged, with constraintBaseClassListening_ standing for the
                    // base class's boxed constraint listeners.
                    if ((constraintChanged_ == null) && (constraintBaseClassListening_ == false))
                    {
                        constraintManager_.ConstraintChanged += OnConstraintChanged;
                    }

                    constraintChanged_ += value;
                }
            }

            remove
            {
                lock (locker_)
                {
                    constraintChanged_ -= value;

                    if ((constraintChanged_ == null) && (constraintBaseClassListening_ == false))
                    {
                        constraintManager_.ConstraintChanged -= OnConstraintChanged;
                    }
                }
            }
        }

        event EventHandler<PropertyChangedEventArgs<bool>> isRelevantChanged_;
        public override event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged
        {
            add
            {
                lock (locker_)
                {
                    // Same rule as TypedValueChangedForDependence: FireIsRelevantChanged reaches
                    // the base class only while a typed IsRelevantChanged subscriber exists.
                    if (isRelevantChanged_ == null)
                    {
                        implementor_.IsRelevantChanged += OnIsRelevantChanged;
                    }

                    isRelevantChanged_ += value;
                }
            }

            remove
            {
                lock (locker_)
                {
                    isRelevantChanged_ -= value;

                    if (isRelevantChanged_ == null)
                    {
                        implementor_.IsRelevantChanged -= OnIsRelevantChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Guards every add and remove accessor so that the null check and the upstream subscribe
        /// or unsubscribe happen as one step. Field initialisers run before the constructor body,
        /// so it exists before any subscription.
        /// </summary>
        readonly object locker_ = new object();
        internal CollectionSetting(string name, ICollectionImplementor<T> implementor, ConstraintManager<CollectionConstraint<T>, T> constraintManager)
            : base(name)
        {
            implementor_ = implementor;

            // A missing constraint manager fails construction at once with ArgumentNullException,
            // since every validation, constraint event and Dispose goes through it.
            if (constraintManager == null)
            {
                throw new ArgumentNullException("constraintManager is null");
            }

            constraintManager_ = constraintManager;
        }

        public ConstraintManager<CollectionConstraint<T>, T> ConstraintManager
        {
            get
            {
                return constraintManager_;
            }
        }

        /// <summary>
        /// Both accessors hand out the same manager typed as ConstraintManager&lt;T&gt;, letting
        /// base-class code reach the constraints without knowing the collection constraint type.
        /// </summary>
        public sealed override ConstraintManager<T> TypeConstraintManager()
        {
            return constraintManager_;
        }

        internal sealed override ConstraintManager<T> GetTypeConstraintManager()
        {
            return constraintManager_;
        }

        #region ValueChanged/ConstraintChanged trigger derived class for boxing

        /// <summary>
        /// Called by the base class when its boxed listeners appear or disappear. If typed
        /// listeners already exist, the subscription is left untouched and only the flag is updated.
        /// </summary>
        protected sealed override void ValueChangedListenersPresent(bool present)
        {
            if ((valueChanged_ == null) && (present == true))
            {
                implementor_.TypedValueChanged += OnValueChanged;
            }

            else if ((valueChanged_ == null) && (present == false))
            {
                implementor_.TypedValueChanged -= OnValueChanged;
            }

            // Stored after the subscription change so the typed remove accessor can later tell
            // whether boxed listeners still depend on the shared subscription.
            objectBaseClassListening_ = present;
        }

        protected sealed override void ConstraintChangedListenersPresent(bool present)
        {
            if ((constraintChanged_ == null) && (present == true))
            {
                constraintManager_.ConstraintChanged += OnConstraintChanged;
            }

            else if ((constraintChanged_ == null) && (present == false))
            {
                constraintManager_.ConstraintChanged -= OnConstraintChanged;
            }

            constraintBaseClassListening_ = present;
        }

        #endregion

        #region Methods that are overriden for derived classes
        protected sealed override bool CanSetValueOnlineCore()
        {
            return implementor_.CanSetValueOnline;
        }

        protected sealed override T GetRWTypedValueCore()
        {
            return implementor_.Value;
        }

        protected sealed override void SetRWTypedValueCore(T value)
        {
            // A value is written to the implementor only if the loosest error constraint accepts
            // it. Otherwise InvalidOperationException is thrown and the stored value is left
            // unchanged.
            if (constraintManager_.LoosestErrorConstraint.IsValid(value))
                { implementor_.Value = value; }
            else { throw new InvalidOperationException("DP CollectionSetting::SetRWTypedValueCore not valid " + value.ToString()); }
        }

        protected sealed override bool GetIsRelevantCore()
        {
            return implementor_.IsRelevant;
        }

        protected sealed override ValueAccess GetAccessCore()
        {
            return implementor_.Access;
        }

        protected sealed override SettingDynamics GetSettingDynamicsCore()
        {
            return implementor_.Dynamics;
        }

        internal sealed override ExperimentModels GetModelsCore()
        {
           throw new Exception("The method or operation is not implemented.");
        }

        public sealed override void Dispose()
        {
            // Detaches all four forwarding handlers regardless of current subscribers, then
            // disposes the constraint manager and finally the implementor.
            implementor_.TypedValueChanged -= OnValueChanged;
            implementor_.IsRelevantChanged -= OnIsRelevantChanged;
            implementor_.TypedValueChangedForDependence -= OnTypedValueChangedForDependence;
            constraintManager_.ConstraintChanged -= OnConstraintChanged;
            constraintManager_.Dispose();
            implementor_.Dispose();
        }

        protected override void SetRWAsyncTypedValueCore(T value)
        {
            // Passes the value straight through without constraint validation. With
            // GenericHookImplementator this setter throws NotSupportedException.
            implementor_.SetValueAsync = value;
        }

        #endregion

        #region Event Handler

        void OnValueChanged(object sender, PropertyChangedEventArgs<T> e)
        {
            // The delegate is copied to a local so a concurrent remove cannot null it between the
            // check and the call. Typed listeners see this setting as sender, and FireValueChanged
            // then notifies base-class listeners even when no typed listener exists.
            EventHandler<PropertyChangedEventArgs<T>> handler = valueChanged_;
            if (handler != null)
            {
                handler(this, e);
            }

            FireValueChanged(e);
        }

        void OnConstraintChanged(object sender, PropertyChangedEventArgs<CollectionConstraint<T>> e)
        {
            EventHandler<PropertyChangedEventArgs<CollectionConstraint<T>>> handler = constraintChanged_;
            if (handler != null)
            {
                handler(this, e);
            }

            // The constraint arrives as CollectionConstraint<T> and is rewrapped in a new
            // PropertyChangedEventArgs of Constraint<T> for the base-class event.
            FireConstraintChanged(new PropertyChangedEventArgs<Constraint<T>>(e.Value));
        }

        void OnIsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            EventHandler<PropertyChangedEventArgs<bool>> handler = isRelevantChanged_;
            if (handler != null)
            {
                handler(this, e);
            }

            FireIsRelevantChanged(e);
        }

        void OnTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<T> e)
        {
            EventHandler<PropertyChangedEventArgs<T>> handler = typedValueChangedForDependence_;
            if (handler != null)
            {
                handler(this, e);
            }

            FireTypedValueChangedForDependence(e);
        }
        #endregion
    }
}
