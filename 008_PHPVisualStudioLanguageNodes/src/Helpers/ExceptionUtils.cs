/*
 * Null-check helpers that throw ArgumentNullException named after the type T, not the parameter.
 */
using System;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    public static class ExceptionUtils
    {
        public static void ThrowIfNull<T>(this T value)
        {
            if (value is null) ThrowNull<T>();
        }

        public static void ThrowNull<T>()
        {
            throw new ArgumentNullException(typeof(T).Name);
        }
    }
}
