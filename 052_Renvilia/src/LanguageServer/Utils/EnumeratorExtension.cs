/*
 * Adds stack-style popping to a List, treating its last element as the top.
 */
using System.Collections.Generic;

namespace Renvilia.LanguageServer.Utils
{
    internal static class EnumeratorExtension
    {
        public static bool TryPop<T>(this List<T> stack, out T item)
        {
            int lastIndex = stack.Count - 1;
            // An empty list yields false and default(T) instead of throwing.
            if (lastIndex >= 0)
            {
                item = stack[lastIndex];
                stack.RemoveAt(lastIndex);
                return true;
            }
            else
            {
                item = default(T);
                return false;
            }
        }
    }
}
