#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Static member holder of pool of <see cref="Stack{T}"/>.
    /// </summary>
    public static class StackPool<T>
    {
        /// <summary>
        /// The reset delegate empties each stack handed back.
        /// </summary>
        public static readonly Renvilia.PHP.Utilities.ObjectPool<Stack<T>> s_Pool = new(
            static () => new Stack<T>(),
            static sb => sb.Clear());

        /// <summary>
        /// Gets <see cref="Stack{T}"/> from the pool.
        /// </summary>
        public static Stack<T> Allocate()
        {
            return s_Pool.Allocate();
        }

        /// <summary>
        /// Gets scope of a <see cref="Stack{T}"/> instance from the pool.
        /// </summary>
        public static ObjectPoolsExtensions.ObjectPoolScope<Stack<T>> Scoped(out Stack<T> value)
        {
            // After the scope is disposed the stack may be given to another caller.
            return s_Pool.Scoped(out value);
        }

        /// <summary>
        /// Returns instance to the pool. Clears it.
        /// </summary>
        public static void Free(Stack<T>? obj)
        {
            // Freeing null does nothing.
            if (obj != null)
            {
                s_Pool.Free(obj);
            }
        }

        /// <summary>
        /// Returns instance to the pool and sets <paramref name="obj"/> reference to <c>null</c>.
        /// </summary>
        public static void Free(ref Stack<T>? obj)
        {
            if (obj != null)
            {
                s_Pool.Free(obj);
                // Setting the reference to null guards against a second Free of the same stack.
                obj = null;
            }
        }
    }
}
