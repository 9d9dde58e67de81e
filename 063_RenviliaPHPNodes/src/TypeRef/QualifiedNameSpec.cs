using System;
using Renvilia.PHP.Syntax;
using Renvilia.Text;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Represents specified type reference for PHPDoc comments and typehints.
    /// </summary>
    public struct QualifiedNameSpec : IEquatable<QualifiedNameSpec>
    {
        /// <summary>
        /// Shared empty array of <see cref="QualifiedNameSpec"/> instances.
        /// </summary>
        public static QualifiedNameSpec[] EmptyArray => EmptyArray<QualifiedNameSpec>.Instance;

        /// <summary>
        /// Shared empty instance of <see cref="QualifiedNameSpec"/>.
        /// </summary>
        public static QualifiedNameSpec Empty => default(QualifiedNameSpec);

        /// <summary>
        /// Gets the fully qualified type name.
        /// </summary>
        public QualifiedName QualifiedName { get; }

        /// <summary>
        /// Gets value indicating whether the instance is not the <see cref="Empty"/>.
        /// </summary>
        public bool HasValue => QualifiedName.Name.Value != null;

        /// <summary>
        /// Gets type text specification..
        /// </summary>
        public TypeSpec TypeSpec { get; }

        /// <summary>
        /// Initializes instance of <see cref="QualifiedNameSpec"/>.
        /// </summary>
        public QualifiedNameSpec(QualifiedName qname) : this(qname, string.Empty) { }

        /// <summary>
        /// Initializes instance of <see cref="QualifiedNameSpec"/>.
        /// </summary>
        public QualifiedNameSpec(QualifiedName qname, string typeSpec)
        {
            QualifiedName = qname;
            TypeSpec = typeSpec;
        }

        /// <summary>
        /// Two specs are equal only when both the name and the type text match, so the same name
        /// written differently in PHPDoc gives unequal specs.
        /// </summary>
        public bool Equals(QualifiedNameSpec other) => other.QualifiedName == this.QualifiedName && other.TypeSpec == this.TypeSpec;
        /// <summary>
        /// The hash mixes the same two parts that Equals compares, which keeps equal specs hashing
        /// alike.
        /// </summary>
        public override int GetHashCode() => QualifiedName.GetHashCode() ^ TypeSpec.GetHashCode();
        public override bool Equals(object obj) => obj is QualifiedNameSpec b && Equals(b);

        /// <summary>
        /// If the qname is <c>parent</c>, replaces it with provided value <paramref name="parentFQN"/>.
        /// </summary>
        public QualifiedNameSpec ReplaceParent(QualifiedName parentFQN)
        {
            // Only the bare, unqualified name `parent` is replaced; any qualified name is returned
            // as it is.
            if (QualifiedName.IsSimpleName && QualifiedName.Name == Name.ParentClassName)
            {
                // The type text gets the fully qualified parent with a leading backslash. Words
                // are split at space, comma, angle brackets and pipe, so text like `parent|null`
                // is covered.
                return new QualifiedNameSpec(parentFQN, TypeSpec.HasValue
                    ? TypeSpec.Value.ReplaceWord(Name.ParentClassName.Value, "\\" + parentFQN.ToString(), " ,<>|".AsSpan())
                    : TypeSpec.Value);
            }

            return this;
        }

        /// <summary>
        /// The conversion keeps only the name and drops the type text.
        /// </summary>
        public static implicit operator QualifiedName(QualifiedNameSpec value) => value.QualifiedName;
    }
}
