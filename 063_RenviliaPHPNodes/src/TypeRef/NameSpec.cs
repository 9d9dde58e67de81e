using System;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Contains the class name and generic argument for a type alias.
    /// </summary>
    public struct NameSpec : IEquatable<NameSpec>
    {
        /// <summary>
        /// One shared empty array is returned, so callers must not write into it.
        /// </summary>
        public static NameSpec[] EmptyArray => Renvilia.PHP.Syntax.EmptyArray<NameSpec>.Instance;

        /// <summary>
        /// Short name or (a qualified name reference?).
        /// </summary>
        public Name Name { get; }

        /// <summary>
        /// Gets value indicating whether the name is not <c>null</c>.
        /// </summary>
        public bool HasValue => this.Name.Value != null;

        /// <summary>
        /// Type spec of the same thing as <see cref="Name"/>.
        /// Used to describe generic type arguments.
        /// </summary>
        public TypeSpec TypeSpec { get; }

        /// <summary>
        /// A bare name gets an empty TypeSpec, so it equals NameSpec(name, null) as well.
        /// </summary>
        public NameSpec(Name name) : this(name, string.Empty)
        {
        }

        public NameSpec(Name name, string typeSpec)
        {
            Name = name;
            // The implicit string conversion turns a null typeSpec into an empty string.
            TypeSpec = typeSpec;
        }

        /// <summary>
        /// The type part is compared without case, so specs differing only in case are equal.
        /// </summary>
        public bool Equals(NameSpec other) => other.Name == this.Name && other.TypeSpec == this.TypeSpec;
        /// <summary>
        /// The hash uses the case-insensitive TypeSpec hash, keeping it consistent with Equals.
        /// </summary>
        public override int GetHashCode() => this.Name.GetHashCode() ^ this.TypeSpec.GetHashCode();
        public override bool Equals(object obj) => obj is NameSpec other && Equals(other);

        /// <summary>
        /// The conversion drops the TypeSpec and keeps only the name.
        /// </summary>
        public static implicit operator Name(NameSpec value) => value.Name;
    }
}
