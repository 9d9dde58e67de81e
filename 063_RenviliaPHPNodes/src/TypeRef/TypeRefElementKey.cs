/*
 * Wraps a string key for type ref elements. It converts implicitly from string, compares for
 * equality with ordinal string equality and orders keys ordinally.
 */
using System;

namespace Renvilia.PHP.Nodes.TypeRef
{
    public struct TypeRefElementKey : IEquatable<TypeRefElementKey>, IComparable<TypeRefElementKey>
    {
        public string StringKey { get; set; }

        public bool Matches(string stringKey)
        {
            return StringKey == stringKey;
        }

        public override string ToString() => StringKey;
        public bool Equals(TypeRefElementKey other) => StringKey == other.StringKey;
        /// <summary>
        /// A null key hashes like an empty string, though Equals still tells the two apart.
        /// </summary>
        public override int GetHashCode() => StringComparer.InvariantCulture.GetHashCode(StringKey ?? string.Empty);
        public override bool Equals(object obj) => obj is TypeRefElementKey other && Equals(other);

        public int CompareTo(TypeRefElementKey other)
        {
            // The comparison is ordinal, and a null key sorts before any non-null key.
            return string.Compare(StringKey, other.StringKey, StringComparison.Ordinal);
        }

        public static bool operator ==(TypeRefElementKey a, TypeRefElementKey b) => a.Equals(b);
        public static bool operator !=(TypeRefElementKey a, TypeRefElementKey b) => !a.Equals(b);

        /// <summary>
        /// The new key holds the string exactly as given, including null.
        /// </summary>
        public static implicit operator TypeRefElementKey(string stringKey) => new TypeRefElementKey { StringKey = stringKey };
    }
}
