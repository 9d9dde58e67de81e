using System.Collections.Generic;

namespace Renvilia.PHP.Syntax.LowLevel
{
    /// <summary>
    /// The <c>TryDequeue</c> and <c>TryPop</c> of newer frameworks, for netstandard2.0.
    /// </summary>
    internal static class CollectionExtensions
    {
        /// <summary>Removes the first item of the queue, <c>false</c> when it is empty.</summary>
        public static bool TryDequeue<T>(this Queue<T> queue, out T result)
        {
            if (queue.Count != 0)
            {
                result = queue.Dequeue();
                return true;
            }

            result = default;
            return false;
        }

        /// <summary>Removes the top item of the stack, <c>false</c> when it is empty.</summary>
        public static bool TryPop<T>(this Stack<T> stack, out T result)
        {
            if (stack.Count != 0)
            {
                result = stack.Pop();
                return true;
            }

            result = default;
            return false;
        }
    }
}
