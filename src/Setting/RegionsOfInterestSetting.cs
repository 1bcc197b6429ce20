/*
 * Exposes a read-write setting for a collection of regions of interest, where almost every query
 * and write is handed on to an implementor object given at construction. The constraint manager is
 * also given at construction and is returned unchanged by a property and two overrides. Three
 * public events are relayed from matching implementor events. The first subscriber to an event
 * hooks the implementor, the last unsubscribe unhooks it, and each relayed event is raised again
 * with this setting as the sender. RegionsTypedValueChanged can be attached to another source's
 * change event to copy that source's collection in whenever it differs from the current one.
 */
using System;

using TorleTo.SensingDevices;

namespace TorleTo.DataProcessing.Setting
{
    /// <summary>
    /// Typed setting whose value, relevance, access and dynamics come from the implementor rather
    /// than from state kept here; the only state of its own is the constraint manager and the
    /// relayed subscriber lists.
    /// </summary>
    public class RegionsOfInterestSetting : ReadWriteSetting<RegionOfInterestCollection>
    {
        //=============
        // constructor
        //=============

        #region constructor...
        
        //=========================================
        
        internal RegionsOfInterestSetting(string name, RegionOfInterestImplementor implementor, ConstraintManager<RegionOfInterestCollection> constraintManager) 
            : base(name) 
        {
            implementor_ = implementor;
            // A null constraint manager is rejected here, so constraintManager_ is never null once
            // construction succeeds.
            if (constraintManager == null) 
            { 
                throw new ArgumentNullException("constraintManager is null");
            }
            constraintManager_ = constraintManager;
        }

        #endregion constructor...

        //============
        // properties
        //============

        #region properties...

        //=========================================
        
        public ConstraintManager<RegionOfInterestCollection> ConstraintManager
        {
            get
            {
                // Returns the same instance given to the constructor, so callers share it with the
                // setting rather than getting a copy.
                return constraintManager_;
            }
        }

        #endregion properties...

        //=========
        // methods 
        //=========

        #region methods...
        
        //=========================================
        
        public sealed override ConstraintManager<RegionOfInterestCollection> TypeConstraintManager()
        {
            // Public and internal accessors both return the same instance as the ConstraintManager
            // property.
            return constraintManager_;
        }

        //=========================================
        
        internal sealed override ConstraintManager<RegionOfInterestCollection> GetTypeConstraintManager()
        {
            return constraintManager_;
        }

        #endregion methods...

        //========================
        // overriden base methods
        //========================
        
        #region base methods implementation...
        
        //=========================================
        
        protected sealed override bool CanSetValueOnlineCore()
        {
            // Whether a write is allowed while online is decided entirely by the implementor.
            return implementor_.CanSetValueOnline;
        }
        
        //=========================================
        
        protected sealed override RegionOfInterestCollection GetRWTypedValueCore()
        {
            // Reads go straight to the implementor on each call; no value is cached here.
            return implementor_.Value;
        }

        //=========================================
        
        protected sealed override void SetRWTypedValueCore(RegionOfInterestCollection value)
        {
            // The write is passed to the implementor unchanged; no constraint check happens in
            // this method.
            implementor_.Value = value;
        }
        
        //=========================================

        protected sealed override void SetRWAsyncTypedValueCore(RegionOfInterestCollection value)
        {
            // Asynchronous writes are not offered for this setting and always throw, so callers
            // must use the synchronous write path.
            throw new Exception("This function is not appropriate for this device.");
        }
        
        //=========================================
        
        protected sealed override bool GetIsRelevantCore()
        {
            // Relevance, access and dynamics in the next overrides are all read live from the
            // implementor.
            return implementor_.IsRelevant;
        }

        //=========================================
        
        protected sealed override ValueAccess GetAccessCore()
        {
            return implementor_.Access;
        }

        //=========================================
        
        protected sealed override SettingDynamics GetSettingDynamicsCore()
        {
            return implementor_.Dynamics;
        }
        
        //=========================================
        
        protected sealed override void ConstraintChangedListenersPresent(bool present)
        {
            // the setting supports ConstraintChanged, so nothing needs to be done 
        }

        /// <summary>
        /// The implementor is hooked and unhooked by the event accessors below, so these
        /// listener-presence callbacks have nothing left to do.
        /// </summary>
        protected sealed override void ValueChangedListenersPresent(bool present)
        {
            // the setting supports ValueChanged, so nothing needs to be done 
        }       	
        
        //=========================================
        
        internal sealed override ExperimentModels GetModelsCore()
        {
            // Always throws, so no models can be obtained from this setting.
            throw new Exception("The method or operation is not implemented.");
        }
        
        #endregion base methods implementation...

        //====================
        // IDisposable Support
        //====================

        #region IDisposable Support...

        //=========================================

        public sealed override void Dispose()
        {
            // Disposal is handed on to the implementor; the relayed delegate fields are not
            // cleared here.
            implementor_.Dispose();
        }

        #endregion IDisposable Support...

        //==========
        // fields
        //==========

        #region fields...
        
        //=========================================
        
        private readonly RegionOfInterestImplementor implementor_;
        /// <summary>
        /// Both fields are set only in the constructor.
        /// </summary>
        private readonly ConstraintManager<RegionOfInterestCollection> constraintManager_;

        #endregion fields...

        //==========
        // events
        //==========

        #region events...

        //=========================================
        
        private readonly object locker_ = new object();

        //=========================================
        
        public override event EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> ValueChanged
        {
            // Under locker_, the implementor is hooked only when the list is still empty, so it
            // holds a single OnValueChanged handler however many subscribers there are. For
            // example, two adds give one hook, and the hook is removed only after both are removed
            // again.
            add
            {
                lock (locker_)
                {
                    if (valueChanged_ == null)
                    {
                        implementor_.TypedValueChanged += OnValueChanged;
                    }
                    valueChanged_ += value;
                }
            }
            // After removal, a null list means no subscribers are left, so the implementor handler
            // is detached. Removing a handler that was never added leaves the list unchanged and
            // keeps the hook.
            remove
            {
                lock (locker_)
                {
                    valueChanged_ -= value;
                    if (valueChanged_ == null)
                    {
                        implementor_.TypedValueChanged -= OnValueChanged;
                    }
                }
            }
        }

        //=========================================
        
        public override event EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> TypedValueChangedForDependence
        {
            // Same pattern as ValueChanged: the first add hooks the implementor's dependence event
            // and the last remove unhooks it, all under the shared lock.
            add
            {
                lock (locker_)
                {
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
        
        //=========================================
        
        public override event EventHandler<PropertyChangedEventArgs<bool>> IsRelevantChanged
        {
            // Relevance changes are relayed with the same first-add and last-remove hooking under
            // locker_.
            add
            {
                lock (locker_)
                {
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
        
        //=========================================
        
        private void OnIsRelevantChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            // The delegate is copied to a local first, so a remove on another thread between the
            // null check and the call cannot leave it null. Subscribers see this setting as the
            // sender, not the implementor.
            EventHandler<PropertyChangedEventArgs<bool>> handler = isRelevantChanged_;
            if (handler != null) handler(this, e);
        }

        //=========================================
        
        private void OnTypedValueChangedForDependence(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
        {
            // Relays the implementor's dependence change to this setting's subscribers, replacing
            // the sender with this setting.
            EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> handler = typedValueChangedForDependence_;
            if (handler != null) handler(this, e);
        }

        //=========================================
        
        private void OnValueChanged(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
        {
            // Relays the implementor's value change to this setting's subscribers, replacing the
            // sender with this setting.
            EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> handler = valueChanged_;
            if (handler != null) handler(this, e);
        }
        
        //=========================================
        
        internal void RegionsTypedValueChanged(object sender, PropertyChangedEventArgs<RegionOfInterestCollection> e)
        {
            // Writes only when the incoming collection differs from the current one. An equal
            // value is not set again, so it causes no further device write or change notification.
            // The static object.Equals accepts a null current value and otherwise calls the
            // virtual Equals(object) overload.
            if (!object.Equals(Value, e.Value))
            {
                // Copies the incoming collection through the Value property, so it takes the
                // normal write path of the setting.
                Value = e.Value;
            }
        }

        //=========================================
        
        private EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> valueChanged_;
        /// <summary>
        /// Each delegate field is null while the event has no subscribers, and that null state is
        /// what the accessors use to decide when to hook or unhook the implementor.
        /// </summary>
        private EventHandler<PropertyChangedEventArgs<RegionOfInterestCollection>> typedValueChangedForDependence_;
        private EventHandler<PropertyChangedEventArgs<bool>> isRelevantChanged_;

        #endregion events...
    }
}
