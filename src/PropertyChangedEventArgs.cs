using System;

namespace TorleTo.DataProcessing
{
    ///<summary>
    /// Event args for property change notifiers.</summary>
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        ///<summary>
        /// Property value.</summary>
        private readonly T value_;
  
        /// <summary>
        /// The value is captured once and cannot be changed later.
        /// </summary>
        public PropertyChangedEventArgs(T value)
        {
            value_ = value;
        }

        public T Value
        {
            get { return value_; }
        }
    }
}
