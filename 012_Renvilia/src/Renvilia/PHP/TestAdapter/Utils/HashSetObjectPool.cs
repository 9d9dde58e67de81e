/*
 * Keeps one shared pool of hash sets per key type, lending sets out and taking them back, with a
 * helper that copies a set's items before returning it.
 */
using Renvilia.PHP.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.TestAdapter.Utils
{
    /// <summary>
    /// Object pool for <see cref="HashSet{TKey}"/>.
    /// </summary>
    static class HashSetObjectPool<TKey>
    {
        public static readonly ObjectPool<HashSet<TKey>> Pool = new ObjectPool<HashSet<TKey>>(
                       factory: () => new HashSet<TKey>(),
                       freeContract: (o) => o.Clear()
                       );

        public static HashSet<TKey> Allocate() => Pool.Allocate();

        public static void Free(HashSet<TKey> value) => Pool.Free(value);

        public static TKey[] FreeAndGetArray(HashSet<TKey> value)
        {
            // The items are copied into a new array first, because once the set is freed the pool
            // may clear or reuse it.
            var a = value.ToArray();
            Pool.Free(value);
            return a;
        }
    }
}
