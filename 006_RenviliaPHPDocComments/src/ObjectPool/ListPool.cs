#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Static member holder of pool of <see cref="List{T}"/>.
    /// </summary>
    public static class ListPool<T>
    {
        /// <summary>
        /// The reset delegate empties each list handed back.
        /// </summary>
        public static readonly Renvilia.PHP.Utilities.ObjectPool<List<T>> s_Pool = new(
            static () => new List<T>(),
            static sb => sb.Clear());

        /// <summary>
        /// The shared pool itself (Allocate/Free).
        /// </summary>
        public static Renvilia.PHP.Utilities.ObjectPool<List<T>> Shared => s_Pool;

        /// <summary>
        /// Gets <see cref="List{T}"/> from the pool.
        /// </summary>
        public static List<T> Allocate()
        {
            return s_Pool.Allocate();
        }

        /// <summary>
        /// Gets scope of a <see cref="List{T}"/> instance from the pool.
        /// </summary>
        public static ObjectPoolsExtensions.ObjectPoolScope<List<T>> Scoped(out List<T> value)
        {
            // The list belongs to the pool again once the scope is disposed.
            return s_Pool.Scoped(out value);
        }

        /// <summary>
        /// Returns instance to the pool. Clears it.
        /// </summary>
        public static void Free(List<T>? obj)
        {
            if (obj != null)
            {
                s_Pool.Free(obj);
            }
        }

        /// <summary>
        /// Gets array from <paramref name="obj"/> and returns it to the pool.
        /// </summary>
        public static T[] GetArrayAndFree(List<T>? obj)
        {
            if (obj != null)
            {
                // The copy is taken before the list goes back, since the pool may clear it and
                // reuse it. An empty list yields the shared empty array, not a new zero-length
                // one.
                var array = obj.Count != 0 ? obj.ToArray() : PHP.Syntax.EmptyArray<T>.Instance;
                s_Pool.Free(obj);
                return array;
            }
            else
            {
                // Null input yields an empty array, never null.
                return PHP.Syntax.EmptyArray<T>.Instance;
            }
        }

        /// <summary>
        /// Returns instance to the pool and sets <paramref name="obj"/> reference to <c>null</c>.
        /// </summary>
        public static void Free(ref List<T>? obj)
        {
            if (obj != null)
            {
                // Nulling the reference prevents a second Free of the same instance.
                s_Pool.Free(obj);
                obj = null;
            }
        }
    }
}
