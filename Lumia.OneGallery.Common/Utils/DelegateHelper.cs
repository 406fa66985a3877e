/*
 * Calls an Action, or an Action<T> with its argument, only when the delegate is non-null, so a
 * null delegate does nothing instead of throwing NullReferenceException.
 */
using System;

namespace Lumia.OneGallery.Common.Utils
{
    /// <summary>
    /// Invokes delegates that may be null.
    /// </summary>
    public static class DelegateHelper
    {
        public static void SafeInvoke(Action action)
        {
            if (action != null)
            {
                action();
            }
        }

        public static void SafeInvoke<T>(Action<T> action, T argument)
        {
            if (action != null)
            {
                action(argument);
            }
        }
    }
}
