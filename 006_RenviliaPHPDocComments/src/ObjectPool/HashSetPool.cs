#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Static member holder of pool of <see cref="HashSet{T}"/>.
    /// </summary>
    public static class HashSetPool<T>
    {
        /// <summary>
        /// The second delegate is the reset action handed to the pool; it empties the set.
        /// </summary>
        public static readonly PHP.Utilities.ObjectPool<HashSet<T>> s_Pool = new(
            static () => new HashSet<T>(),
            static sb => sb.Clear());

        /// <summary>
        /// The shared pool itself (Allocate/Free).
        /// </summary>
        public static PHP.Utilities.ObjectPool<HashSet<T>> Shared => s_Pool;

        /// <summary>
        /// Gets <see cref="HashSet{T}"/> from the pool.
        /// </summary>
        public static HashSet<T> Allocate()
        {
            return s_Pool.Allocate();
        }

        /// <summary>
        /// Gets scope of a <see cref="HashSet{T}"/> instance from the pool.
        /// </summary>
        public static ObjectPoolsExtensions.ObjectPoolScope<HashSet<T>> Scoped(out HashSet<T> value)
        {
            // Disposing the returned scope gives the set back, so value must not be used after
            // Dispose.
            return s_Pool.Scoped(out value);
        }

        /// <summary>
        /// Returns instance to the pool. Clears it.
        /// </summary>
        public static void Free(HashSet<T>? obj)
        {
            // Null is ignored so callers can free without checking.
            if (obj != null)
            {
                s_Pool.Free(obj);
            }
        }

        /// <summary>
        /// Returns instance to the pool and sets <paramref name="obj"/> reference to <c>null</c>.
        /// </summary>
        public static void Free(ref HashSet<T>? obj)
        {
            if (obj != null)
            {
                s_Pool.Free(obj);
                // Clearing the caller's reference stops it from using or freeing an instance the
                // pool may already have handed out again.
                obj = null;
            }
        }
    }
}
