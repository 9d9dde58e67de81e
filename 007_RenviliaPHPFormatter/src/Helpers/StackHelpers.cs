/*
 * Adds TryPeek to Stack<T>, which returns false and a default value for a null or empty stack
 * instead of throwing.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.Formatter.Helpers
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
