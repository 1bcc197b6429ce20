/*
 * Wraps a function in ActivationContextAwareFunc<T>, inferring T from the function's return type;
 * that class's constructor is internal.
 */
using System;

namespace TorleTo.SupportServices.Threading
{
    public static class ActivationContextAwareFunc
    {
        public static ActivationContextAwareFunc<T> Create<T>(Func<T> function)
        {
            return new ActivationContextAwareFunc<T>(function);
        }
    }
}
