using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// A simple name with its position in the source code.
    /// </summary>
    public readonly struct NameRef : IEquatable<NameRef>
    {
        /// <summary>Position of the name.</summary>
        public Span Span { get; }

        /// <summary>The name.</summary>
        public Name Name { get; }

        /// <summary>The name text.</summary>
        public string Value => Name.Value;

        /// <summary>No name.</summary>
        public static NameRef Invalid => new NameRef(Span.Invalid, default(Name));

        /// <summary>Whether a name is set.</summary>
        public bool HasValue => Span.IsValid || !string.IsNullOrEmpty(Name.Value);

        public NameRef(Span span, Name name)
        {
            Span = span;
            Name = name;
        }

        public NameRef(Span span, string name)
            : this(span, new Name(name))
        {
        }

        public bool Equals(NameRef other) => Span == other.Span && Name.Equals(other.Name);

        public override bool Equals(object obj) => obj is NameRef other && Equals(other);

        public override int GetHashCode() => Span.GetHashCode() ^ Name.GetHashCode();

        public override string ToString() => Name.ToString();

        /// <summary>The name without its position.</summary>
        public static implicit operator Name(NameRef nameRef) => nameRef.Name;
    }
}

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A qualified name as it was written and as it was resolved through the naming context.
    /// </summary>
    public readonly struct TranslatedQualifiedName
    {
        /// <summary>The resolved name with the position of the written one.</summary>
        public QualifiedNameRef Name { get; }

        /// <summary>The name as it was written.</summary>
        public QualifiedName OriginalName { get; }

        /// <summary>
        /// Name in the global namespace used when <see cref="Name"/> does not exist
        /// (unqualified function and constant names in a namespace).
        /// </summary>
        public QualifiedName? FallbackName { get; }

        /// <summary>Position of the name.</summary>
        public Span Span => Name.Span;

        public TranslatedQualifiedName(QualifiedName name, Span nameSpan)
            : this(name, nameSpan, name, null)
        {
        }

        public TranslatedQualifiedName(QualifiedName name, Span nameSpan, QualifiedName originalName, QualifiedName? fallbackName)
        {
            Name = new QualifiedNameRef(nameSpan, name);
            OriginalName = originalName;
            FallbackName = fallbackName;
        }

        public override string ToString() => Name.ToString();
    }
    /// <summary>
    /// A qualified name with its position in the source code.
    /// </summary>
    public readonly struct QualifiedNameRef : IEquatable<QualifiedNameRef>
    {
        /// <summary>Position of the name.</summary>
        public Span Span { get; }

        /// <summary>The name.</summary>
        public QualifiedName QualifiedName { get; }

        /// <summary>Whether a name is set.</summary>
        public bool HasValue => Span.IsValid || !string.IsNullOrEmpty(QualifiedName.Name.Value) || QualifiedName.Namespaces.Length != 0;

        /// <summary>No name.</summary>
        public static QualifiedNameRef Invalid => new QualifiedNameRef(Span.Invalid, default(QualifiedName));

        /// <summary>The parts of <see cref="QualifiedName"/>.</summary>
        public Name Name => QualifiedName.Name;
        public Name[] Namespaces => QualifiedName.Namespaces;
        public bool IsFullyQualifiedName => QualifiedName.IsFullyQualifiedName;

        public QualifiedNameRef(Span span, QualifiedName name)
        {
            Span = span;
            QualifiedName = name;
        }

        public QualifiedNameRef(Span span, Name name, Name[] namespaces)
            : this(span, new QualifiedName(name, namespaces))
        {
        }

        public QualifiedNameRef(Span span, Name name, Name[] namespaces, bool fullyQualified)
            : this(span, new QualifiedName(name, namespaces, fullyQualified))
        {
        }

        public bool Equals(QualifiedNameRef other) => Span == other.Span && QualifiedName.Equals(other.QualifiedName);

        public override bool Equals(object obj) => obj is QualifiedNameRef other && Equals(other);

        public override int GetHashCode() => Span.GetHashCode() ^ QualifiedName.GetHashCode();

        public override string ToString() => QualifiedName.ToString();

        public static implicit operator QualifiedName(QualifiedNameRef nameRef) => nameRef.QualifiedName;
    }

    /// <summary>
    /// A variable name with its position in the source code.
    /// </summary>
    public readonly struct VariableNameRef : IEquatable<VariableNameRef>
    {
        /// <summary>Position of the name.</summary>
        public Span Span { get; }

        /// <summary>The name.</summary>
        public VariableName Name { get; }

        /// <summary>The name text, without <c>$</c>.</summary>
        public string Value => Name.Value;

        /// <summary>Whether a name is set.</summary>
        public bool HasValue => !string.IsNullOrEmpty(Name.Value);

        public VariableNameRef(Span span, VariableName name)
        {
            Span = span;
            Name = name;
        }

        public VariableNameRef(Span span, string name)
            : this(span, new VariableName(name))
        {
        }

        public bool Equals(VariableNameRef other) => Span == other.Span && Name.Equals(other.Name);

        public override bool Equals(object obj) => obj is VariableNameRef other && Equals(other);

        public override int GetHashCode() => Span.GetHashCode() ^ Name.GetHashCode();

        public override string ToString() => Name.ToString();

        /// <summary>The name, without its position.</summary>
        public static implicit operator VariableName(VariableNameRef nameRef) => nameRef.Name;
    }
}
