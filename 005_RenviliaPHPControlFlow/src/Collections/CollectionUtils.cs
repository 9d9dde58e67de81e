using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow
{
    /// <summary>
    /// Collection methods that netstandard2.0 lacks.
    /// </summary>
    internal static class CollectionUtils
    {
        /// <summary>
        /// Removes the first item of the queue, if there is one.
        /// </summary>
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
    }
}
