using System;

namespace TorleTo.SupportServices.Extensions
{
    public static class DelegateExtensions
    {
        /// <summary>
        /// Calls <paramref name="action"/> with the handler when there is one (an event with
        /// subscribers).
        /// </summary>
        public static void IfExists<T>(this T handler, Action<T> action) where T : class
        {
            if (handler != null)
                action(handler);
        }
    }
}
