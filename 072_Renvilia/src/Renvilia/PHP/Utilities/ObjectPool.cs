using System;
using System.Threading;

namespace Renvilia.PHP.Utilities
{
    /// <summary>
    /// A small thread-safe pool of reusable objects. <see cref="Allocate"/> takes an object from the pool
    /// or creates one; <see cref="Free"/> resets it and puts it back while there is room.
    /// </summary>
    public class ObjectPool<T> where T : class
    {
        /// <summary>
        /// Creates a new object.
        /// </summary>
        public delegate T Factory();

        /// <summary>
        /// Resets an object returned to the pool.
        /// </summary>
        public delegate void FreeContract(T obj);

        readonly T[] _items;
        readonly Factory _factory;
        readonly FreeContract _freeContract;

        public ObjectPool(Factory factory, FreeContract freeContract = null, int size = 16)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _freeContract = freeContract;
            _items = new T[size];
        }

        /// <summary>
        /// Gets an object from the pool, or a new one where the pool is empty.
        /// </summary>
        public T Allocate()
        {
            var items = _items;
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item != null && Interlocked.CompareExchange(ref items[i], null, item) == item)
                {
                    return item;
                }
            }

            return _factory();
        }

        /// <summary>
        /// Resets <paramref name="obj"/> and returns it to the pool; it is dropped where the pool is full.
        /// </summary>
        public void Free(T obj)
        {
            if (obj == null)
            {
                return;
            }

            _freeContract?.Invoke(obj);

            var items = _items;
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null && Interlocked.CompareExchange(ref items[i], obj, null) == null)
                {
                    return;
                }
            }
        }
    }
}
