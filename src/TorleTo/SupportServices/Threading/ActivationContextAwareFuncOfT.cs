using System;

namespace TorleTo.SupportServices.Threading
{
    /// <summary>
    /// A function to run later; there are no activation contexts here, so it runs as it is.
    /// </summary>
    public class ActivationContextAwareFunc<T>
    {
        readonly Func<T> function_;

        internal ActivationContextAwareFunc(Func<T> function)
        {
            function_ = function;
        }

        public T Execute()
        {
            return function_();
        }
    }
}
