/*
 * Stores arbitrary values keyed by objects; the generic overloads use the type argument itself as
 * the key. Writes, reads, removals and clearing of the dictionary each run under a lock on the
 * instance. The dictionary is created only on the first write. The generic members go through the
 * virtual object-keyed ones, so an override also changes the typed path.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A set of custom properties, keyed by objects (usually types).
    /// </summary>
    public interface IPropertyCollection
    {
        void SetProperty(object key, object value);

        void SetProperty<T>(T value);

        object GetProperty(object key);

        T GetProperty<T>();

        bool TryGetProperty(object key, out object value);

        bool TryGetProperty<T>(out T value);

        bool RemoveProperty(object key);

        bool RemoveProperty<T>();

        void ClearProperties();

        object this[object key] { get; set; }
    }

    /// <summary>
    /// Base class keeping custom properties in a lazily created dictionary.
    /// </summary>
    public class PropertyCollectionClass : IPropertyCollection
    {
        /// <summary>
        /// Null until the first SetProperty and again after ClearProperties; the readers treat null
        /// as empty.
        /// </summary>
        Dictionary<object, object> _properties;

        public virtual void SetProperty(object key, object value)
        {
            lock (this)
            {
                (_properties ??= new Dictionary<object, object>())[key] = value;
            }
        }

        public void SetProperty<T>(T value) => SetProperty(typeof(T), value);

        public object GetProperty(object key) => TryGetProperty(key, out var value) ? value : null;

        /// <summary>
        /// A stored value of another type yields default; for example, SetProperty(typeof(int),
        /// "x") then GetProperty&lt;int&gt;() returns 0.
        /// </summary>
        public T GetProperty<T>() => TryGetProperty(typeof(T), out var value) && value is T t ? t : default;

        public virtual bool TryGetProperty(object key, out object value)
        {
            lock (this)
            {
                if (_properties != null && _properties.TryGetValue(key, out value))
                {
                    return true;
                }
            }

            // Reached when the dictionary is null or the key is absent.
            value = null;
            return false;
        }

        public bool TryGetProperty<T>(out T value)
        {
            if (TryGetProperty(typeof(T), out var obj) && obj is T t)
            {
                value = t;
                return true;
            }

            value = default;
            return false;
        }

        public virtual bool RemoveProperty(object key)
        {
            lock (this)
            {
                return _properties != null && _properties.Remove(key);
            }
        }

        public bool RemoveProperty<T>() => RemoveProperty(typeof(T));

        public virtual void ClearProperties()
        {
            lock (this)
            {
                // Drops the whole dictionary; the next SetProperty creates a new one.
                _properties = null;
            }
        }

        /// <summary>
        /// The getter returns null both for a missing key and for a stored null; the setter adds or
        /// overwrites.
        /// </summary>
        public object this[object key]
        {
            get => GetProperty(key);
            set => SetProperty(key, value);
        }
    }
}
