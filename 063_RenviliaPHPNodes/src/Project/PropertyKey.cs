using System;
using System.Reflection;

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// Represents the key of the property with a generic value of type <typeparamref name="T"/>.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{" + nameof(Key) + ",nq}")]
    public struct PropertyKey<T> : IPropertyKey, IEquatable<IPropertyKey>, IEquatable<PropertyKey<T>>
    {
        /// <summary>
        /// Unique name of the project property.
        /// </summary>
        public readonly string Key => _key;

        /// <summary>
        /// This is null only in default(PropertyKey&lt;T&gt;), since the constructors reject a null
        /// or empty key.
        /// </summary>
        readonly string _key;

        /// <summary>
        /// Not used.
        /// </summary>
        public string Description => null;

        /// <summary>
        /// Gets default value of the property.
        /// </summary>
        public T DefaultValue => _defaultValueFactory == null ? default(T) : _defaultValueFactory();
        /// <summary>
        /// Called on every DefaultValue read. When it is null, the default is default(T).
        /// </summary>
        readonly Func<T> _defaultValueFactory;

        /// <summary>
        /// Validation function used to check that the assigned value is valid.
        /// </summary>
        readonly Action<T> _validateFunc;

        void IPropertyKey.ThrowIfInvalid(object value)
        {
            // Nullable<T> counts as a value type here, so null is refused for keys such as
            // PropertyKey<int?> too.
            if (value == null && typeof(T).GetTypeInfo().IsValueType)
            {
                throw new ArgumentNullException();
            }

            // A value of another type fails in this cast, for example a boxed long for
            // PropertyKey<int>.
            ThrowIfInvalid((T)value);
        }

        /// <summary>
        /// Checks the value and throws <see cref="ArgumentException"/> if not valid.
        /// Otherwise silently returns.
        /// </summary>
        public void ThrowIfInvalid(T value)
        {
            // A key without a validator accepts any value.
            _validateFunc?.Invoke(value);
        }

        public override string ToString() => _key;

        /// <summary>
        /// The value is captured once, so every DefaultValue read returns that same instance,
        /// including a shared array.
        /// </summary>
        public PropertyKey(string key, Action<T> validator, T defaultValue)
            : this(key, validator, () => defaultValue)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="PropertyKey{T}"/>.
        /// </summary>
        public PropertyKey(string key, Action<T> validator = null, Func<T> defaultValueFactory = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException(nameof(key));
            }

            _key = key;
            _defaultValueFactory = defaultValueFactory;
            _validateFunc = validator;
        }

        public bool Equals(IPropertyKey other) => this == other;

        /// <summary>
        /// Keys match by name, ordinal and case-insensitive, whatever their T is. For example
        /// "EnvName" equals "envname".
        /// </summary>
        public static bool operator ==(PropertyKey<T> left, IPropertyKey right)
            => string.Equals(left.Key, right?.Key, StringComparison.OrdinalIgnoreCase);

        public static bool operator !=(PropertyKey<T> left, IPropertyKey right) => !(left == right);

        public bool Equals(PropertyKey<T> other) => this == other;

        public override bool Equals(object obj)
            => obj is IPropertyKey key && this == key;

        public override int GetHashCode() => _key == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_key);
    }
}
