using System;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// A string representation of a type.
    /// </summary>
    public struct TypeSpec : IEquatable<TypeSpec>
    {
        /// <summary>
        /// String value of the type.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// Gets value indicating whether the string is not <c>null</c> or empty.
        /// </summary>
        public bool HasValue => !string.IsNullOrEmpty(Value);

        /// <summary>
        /// The constructor stores null as empty, but default(TypeSpec) still holds null, hence the
        /// null checks below.
        /// </summary>
        public TypeSpec(string value)
        {
            Value = value ?? string.Empty;
        }

        public override string ToString() => Value ?? string.Empty;
        /// <summary>
        /// The comparison ignores case, and null equals the empty string.
        /// </summary>
        public bool Equals(TypeSpec other) => string.Equals(other.Value ?? string.Empty, Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The hash also ignores case, matching Equals.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);
        public override bool Equals(object obj) => obj is TypeSpec other && Equals(other);

        /// <summary>
        /// Strings convert implicitly, and null becomes an empty TypeSpec.
        /// </summary>
        public static implicit operator TypeSpec(string value) => new TypeSpec(value);
        public static bool operator ==(TypeSpec a, TypeSpec b) => a.Equals(b);
        public static bool operator !=(TypeSpec a, TypeSpec b) => !(a == b);
    }
}
