#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Extensions specific for <see cref="ObjectPools"/>.
    /// </summary>
    public static class ObjectPoolsExtensions
    {
        /// <summary>
        /// Scope for automatic disposing.
        /// </summary>
        public struct ObjectPoolScope<T> : IDisposable
            where T : class
        {
            /// <summary>
            /// Because this is a struct, copies share value and pool. Disposing two copies frees
            /// one instance twice, so dispose only once, and only a scope made by Scoped, since a
            /// default one has no pool.
            /// </summary>
            internal T value;
            internal PHP.Utilities.ObjectPool<T> pool;

            public void Dispose()
            {
                pool.Free(value);
                value = default;
            }
        }

        /// <summary> Gets scope of allocated instance within the pool. </summary>
        public static ObjectPoolScope<T> Scoped<T>(this PHP.Utilities.ObjectPool<T> pool, out T value) where T : class
            => new()
            {
                // The out parameter and the field receive the same allocated instance, so the
                // caller and the scope hold one object.
                value = value = pool.Allocate(),
                pool = pool,
            };

        /// <summary>
        /// Gets string value from <see cref="StringBuilder"/> and returns the <paramref name="obj"/> to the pool.
        /// </summary>
        public static string GetStringAndFree(this StringBuilder? obj)
        {
            if (obj != null)
            {
                // The string is taken before the builder returns to the pool. A null builder gives
                // string.Empty.
                var str = obj.ToString();
                ObjectPools.StringBuilder.Free(obj);
                return str;
            }
            else
            {
                return string.Empty;
            }
        }

        public static T[] GetArrayAndFree<T>(this HashSet<T>? obj)
        {
            if (obj != null)
            {
                // The array follows the set's enumeration order and is copied before the set is
                // freed. Null gives the shared empty array.
                var array = obj.ToArray();
                HashSetPool<T>.Free(obj);
                return array;
            }
            else
            {
                return PHP.Syntax.EmptyArray<T>.Instance;
            }
        }

        /// <summary>
        /// Gets array from <paramref name="obj"/> and returns it to the pool.
        /// </summary>
        public static T[] GetArrayAndFree<T>(this List<T>? obj)
        {
            if (obj != null)
            {
                // An empty list is still returned to the pool, but the caller gets the shared
                // empty array.
                if (obj.Count != 0)
                {
                    var array = obj.ToArray();
                    ListPool<T>.Free(obj);
                    return array;
                }
                else
                {
                    // return empty instance
                    ListPool<T>.Free(obj);
                }
            }

            return PHP.Syntax.EmptyArray<T>.Instance;
        }

        /// <summary>
        /// Returns the value to the pool.
        /// </summary>
        public static void Free<T>(this List<T>? obj)
        {
            // Null is skipped so callers need no check.
            if (obj != null)
            {
                ListPool<T>.Free(obj);
            }
        }
    }
}
