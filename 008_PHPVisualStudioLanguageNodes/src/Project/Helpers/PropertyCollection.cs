/*
 * Stores arbitrary values under object keys in a dictionary that is created on the first set and
 * locked for every read, write and removal. The generic overloads use typeof(T) as the key, so
 * SetProperty<T> and GetProperty<T> pair up, while GetPropertyOfType<T> scans values whatever
 * their key. Because this is a struct, calls must go through the owner's field rather than a copy,
 * or the dictionary created on first set is stored only in the copy.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A set of custom properties kept in a field of its owner, keyed by objects (usually types).
    /// The default value is an empty collection; the dictionary is created on the first property set.
    /// </summary>
    public struct PropertyCollection
    {
        Dictionary<object, object> _properties;

        public object this[object key]
        {
            get => GetProperty(key);
            set => SetProperty(key, value);
        }

        public void SetProperty(object key, object value)
        {
            var properties = _properties ??= new Dictionary<object, object>();
            lock (properties)
            {
                properties[key] = value;
            }
        }

        public void SetProperty<T>(T value) => SetProperty(typeof(T), value);

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value.
        /// </summary>
        public object GetProperty(object key) => TryGetProperty(key, out var value) ? value : null;

        public T GetProperty<T>() => TryGetProperty<T>(out var value) ? value : default;

        /// <summary>
        /// Gets the first property value of type <typeparamref name="T"/>, whatever its key.
        /// </summary>
        public T GetPropertyOfType<T>()
        {
            var properties = _properties;
            if (properties != null)
            {
                lock (properties)
                {
                    foreach (var value in properties.Values)
                    {
                        // With several values of type T, the one returned follows the dictionary's
                        // enumeration order.
                        if (value is T t) return t;
                    }
                }
            }

            return default;
        }

        public bool TryGetProperty(object key, out object value)
        {
            var properties = _properties;
            if (properties != null)
            {
                lock (properties)
                {
                    return properties.TryGetValue(key, out value);
                }
            }

            value = null;
            return false;
        }

        public bool TryGetProperty<T>(out T value)
        {
            // A value stored under typeof(T) that is not a T, such as null, gives false.
            if (TryGetProperty(typeof(T), out var obj) && obj is T t)
            {
                value = t;
                return true;
            }

            value = default;
            return false;
        }

        public bool RemoveProperty(object key)
        {
            var properties = _properties;
            if (properties != null)
            {
                lock (properties)
                {
                    return properties.Remove(key);
                }
            }

            return false;
        }

        public bool RemoveProperty<T>() => RemoveProperty(typeof(T));

        /// <summary>
        /// Drops the dictionary instead of emptying it, so a struct copy taken earlier keeps the
        /// old entries.
        /// </summary>
        public void ClearProperties() => _properties = null;
    }
}
