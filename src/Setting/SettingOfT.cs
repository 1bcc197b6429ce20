/*
 * Typed layer over Setting that exposes Value as T and adds a typed ValueChanged event. The
 * untyped base Value reads the typed one through a sealed override. Raising the typed change also
 * raises the untyped one, so listeners at either level are notified.
 */
using System;

namespace TorleTo.DataProcessing.Setting
{
    public abstract class Setting<T> : Setting
    {
        /// <summary>
        /// Hides the base event: subscribing through a Setting&lt;T&gt; reference attaches here and
        /// does not trigger ValueChangedListenersPresent. Subscribing through a Setting reference
        /// uses the base event.
        /// </summary>
        public new virtual event EventHandler<PropertyChangedEventArgs<T>> ValueChanged;
        public virtual event EventHandler<PropertyChangedEventArgs<T>> TypedValueChangedForDependence;

        protected abstract T GetTypedValueCore();
        internal abstract ConstraintManager<T> GetTypeConstraintManager();

        internal Setting(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Returns the typed manager, so callers at the untyped level see the same manager as the
        /// typed accessor.
        /// </summary>
        public override ConstraintManager GetConstraintManager()
        {
            return GetTypeConstraintManager();
        }

        public new T Value
        {
            get { return GetTypedValueCore(); }
        }

        protected sealed override object GetValueCore()
        {
            return Value;
        }

        /// <summary>
        /// Typed listeners are notified first, then untyped listeners through the base method with
        /// the value boxed as object.
        /// </summary>
        protected void FireValueChanged(PropertyChangedEventArgs<T> e)
        {
            EventHandler<PropertyChangedEventArgs<T>> handler = ValueChanged;
            if (handler != null)
            {
                handler(this, e);
            }
            base.FireValueChanged(new PropertyChangedEventArgs<object>(e.Value));
        }

        /// <summary>
        /// This is a separate event, not raised by FireValueChanged, so dependency listeners get
        /// only the changes a subclass reports explicitly.
        /// </summary>
        protected void FireTypedValueChangedForDependence(PropertyChangedEventArgs<T> e)
        {
            EventHandler<PropertyChangedEventArgs<T>> handler = TypedValueChangedForDependence;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
