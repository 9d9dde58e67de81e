/*
 * Hands out one boxed object per distinct value of each struct type, so repeated table cells reuse
 * one box instead of allocating a new one. Each struct type gets its own concurrent map.
 */
using System;
using System.Collections.Concurrent;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    static class ValueTypeCache
    {
        sealed class Cache<T> where T : struct
        {
            /// <summary>
            /// Concurrency level 2 with an initial capacity of 5.
            /// </summary>
            readonly ConcurrentDictionary<T, object> _map = new ConcurrentDictionary<T, object>(2, 5);   // 5 is enough now

            public static readonly Cache<T> Instance = new Cache<T>();
            static readonly Func<T, object> s_boxer = (v) => v;

            public object GetOrCreate(T value) => _map.GetOrAdd(value, s_boxer);
        }

        public static object GetOrCreate<T>(T value) where T : struct => Cache<T>.Instance.GetOrCreate(value);
    }
}
