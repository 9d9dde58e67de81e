#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Static member holder of pool of <see cref="Queue{T}"/>.
    /// </summary>
    public static class QueuePool<T>
    {
        /// <summary>
        /// The reset delegate empties each queue handed back.
        /// </summary>
        public static readonly Renvilia.PHP.Utilities.ObjectPool<Queue<T>> s_Pool = new(
            static () => new Queue<T>(),
            static sb => sb.Clear());

        /// <summary>
        /// Gets <see cref="Queue{T}"/> from the pool.
        /// </summary>
        public static Queue<T> Allocate()
        {
            return s_Pool.Allocate();
        }

        /// <summary>
        /// Gets scope of a <see cref="Queue{T}"/> instance from the pool.
        /// </summary>
        public static ObjectPoolsExtensions.ObjectPoolScope<Queue<T>> Scoped(out Queue<T> value)
        {
            // Dispose the scope once, and do not touch value after it.
            return s_Pool.Scoped(out value);
        }

        /// <summary>
        /// Returns instance to the pool. Clears it.
        /// </summary>
        public static void Free(Queue<T>? obj)
        {
            // Null is accepted and does nothing.
            if (obj != null)
            {
                s_Pool.Free(obj);
            }
        }

        /// <summary>
        /// Returns instance to the pool and sets <paramref name="obj"/> reference to <c>null</c>.
        /// </summary>
        public static void Free(ref Queue<T>? obj)
        {
            if (obj != null)
            {
                s_Pool.Free(obj);
                // The caller's reference is cleared so a pooled queue cannot be used or freed
                // twice.
                obj = null;
            }
        }
    }
}
