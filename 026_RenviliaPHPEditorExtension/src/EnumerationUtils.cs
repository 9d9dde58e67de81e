/*
 * Adds a ForEach extension that runs a callback on each element of a sequence, in enumeration
 * order.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Editor.Extension
{
    internal static class EnumerationUtils
    {
        /// <summary>Calls <paramref name="callback"/> on each enumeration element.</summary>
        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> callback)
        {
            // An exception from the callback stops the loop and propagates.
            foreach (var t in enumeration)
            {
                callback(t);
            }
        }
    }
}
