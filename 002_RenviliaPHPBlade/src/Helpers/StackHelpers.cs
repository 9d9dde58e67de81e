/*
 * Adds a Stack<T> extension that reads the top item without throwing, returning false and the
 * default value for a null or empty stack.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.Blade.Helpers
{
    static class StackHelpers
    {
        public static bool TryPeek<T>(this Stack<T> stack, out T value)
        {
            if (stack != null && stack.Count != 0)
            {
                value = stack.Peek();
                return true;
            }

            value = default;
            return false;
        }
    }
}
