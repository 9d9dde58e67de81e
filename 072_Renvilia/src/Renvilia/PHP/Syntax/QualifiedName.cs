using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A name with its namespace, e.g. <c>A\B\C</c>: <see cref="Name"/> <c>C</c> in namespaces <c>A</c>, <c>B</c>.
    /// A namespace itself has the <see cref="Name.EmptyBaseName"/>.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public readonly struct QualifiedName : IEquatable<QualifiedName>
    {
        /// <summary>
        /// The namespace separator.
        /// </summary>
        public const char Separator = '\\';

        #region Well-known names

        public static readonly QualifiedName Null = new QualifiedName(new Name("null"));
        public static readonly QualifiedName True = new QualifiedName(new Name("true"));
        public static readonly QualifiedName False = new QualifiedName(new Name("false"));
        public static readonly QualifiedName Bool = new QualifiedName(new Name("bool"));
        public static readonly QualifiedName Int = new QualifiedName(new Name("int"));
        public static readonly QualifiedName Float = new QualifiedName(new Name("float"));
        public static readonly QualifiedName String = new QualifiedName(new Name("string"));
        public static readonly QualifiedName Array = new QualifiedName(new Name("array"));
        public static readonly QualifiedName Object = new QualifiedName(new Name("object"));
        public static readonly QualifiedName Resource = new QualifiedName(new Name("resource"));
        public static readonly QualifiedName Callable = new QualifiedName(new Name("callable"));
        public static readonly QualifiedName Iterable = new QualifiedName(new Name("iterable"));
        public static readonly QualifiedName Mixed = new QualifiedName(new Name("mixed"));
        public static readonly QualifiedName Void = new QualifiedName(new Name("void"));
        public static readonly QualifiedName Never = new QualifiedName(new Name("never"));
        public static readonly QualifiedName Static = new QualifiedName(Name.StaticClassName);

        /// <summary>
        /// Name given to anonymous functions.
        /// </summary>
        public static readonly QualifiedName Lambda = new QualifiedName(new Name("{closure}"));

        static readonly QualifiedName[] s_primitiveTypes = { Null, True, False, Bool, Int, Float, String, Array, Object, Resource, Callable, Iterable, Mixed, Void, Never };

        #endregion

        /// <summary>
        /// The last part of the name.
        /// </summary>
        public Name Name { get; }

        /// <summary>
        /// The namespace parts, outermost first.
        /// </summary>
        public Name[] Namespaces => _namespaces ?? Name.EmptyNames;
        readonly Name[] _namespaces;

        /// <summary>
        /// Whether the name was written with a leading <c>\</c> or was resolved already.
        /// </summary>
        public bool IsFullyQualifiedName { get; }

        /// <summary>
        /// Whether the name has no namespace part.
        /// </summary>
        public bool IsSimpleName => Namespaces.Length == 0;

        /// <summary>
        /// Whether the name is <c>self</c>, <c>static</c> or <c>parent</c>.
        /// </summary>
        public bool IsReservedClassName => IsSimpleName && Name.IsReservedClassName;

        /// <summary>
        /// Whether the name is <c>self</c>, <c>parent</c> or <c>static</c> respectively, without a namespace.
        /// </summary>
        public bool IsSelfClassName => IsSimpleName && Name.IsSelfClassName;

        public bool IsParentClassName => IsSimpleName && Name.IsParentClassName;

        public bool IsStaticClassName => IsSimpleName && Name.IsStaticClassName;

        /// <summary>
        /// Whether the name is a built-in type such as <c>int</c>, <c>array</c> or <c>mixed</c>.
        /// </summary>
        public bool IsPrimitiveTypeName => IsSimpleName && System.Array.IndexOf(s_primitiveTypes, this) >= 0;

        /// <summary>
        /// The namespace as written in PHP, e.g. <c>A\B</c>.
        /// </summary>
        public string NamespacePhpName
        {
            get
            {
                var sb = new StringBuilder();
                foreach (var ns in Namespaces)
                {
                    if (sb.Length != 0) sb.Append(Separator);
                    sb.Append(ns.Value);
                }

                if (!string.IsNullOrEmpty(Name.Value))
                {
                    if (sb.Length != 0) sb.Append(Separator);
                    sb.Append(Name.Value);
                }

                return sb.ToString();
            }
        }

        public QualifiedName(Name name)
            : this(name, Name.EmptyNames, false)
        {
        }

        public QualifiedName(Name name, Name[] namespaces)
            : this(name, namespaces, false)
        {
        }

        public QualifiedName(Name name, Name[] namespaces, bool fullyQualified)
        {
            Name = name;
            _namespaces = namespaces ?? Name.EmptyNames;
            IsFullyQualifiedName = fullyQualified;
        }

        /// <summary>
        /// The same name, fully qualified or not.
        /// </summary>
        public QualifiedName WithFullyQualified(bool fullyQualified) => new QualifiedName(Name, _namespaces, fullyQualified);

        /// <summary>
        /// Parses a name like <c>\A\B\C</c>; a leading <c>\</c> makes it fully qualified.
        /// </summary>
        public static QualifiedName Parse(string name, bool fullyQualified = false) => Parse(name.AsSpan(), fullyQualified);

        /// <summary>
        /// Parses a name like <see cref="Parse(string, bool)"/>; with <paramref name="nsSeparatorSupport"/> a <c>/</c>
        /// separates the parts too (<c>dir/Name</c>, as frameworks name classes by their path).
        /// </summary>
        public static QualifiedName Parse(string name, bool nsSeparatorSupport, bool fullyQualified = false)
            => Parse(nsSeparatorSupport ? name.Replace('/', Separator) : name, fullyQualified);

        /// <summary>
        /// Parses a name like <c>\A\B\C</c>; a leading <c>\</c> makes it fully qualified.
        /// </summary>
        public static QualifiedName Parse(ReadOnlySpan<char> name, bool fullyQualified = false)
        {
            if (name.Length != 0 && name[0] == Separator)
            {
                fullyQualified = true;
                name = name.Slice(1);
            }

            var last = name.LastIndexOf(Separator);
            if (last < 0)
            {
                return new QualifiedName(new Name(name.ToString()), Name.EmptyNames, fullyQualified);
            }

            var namespaces = new List<Name>();
            var rest = name.Slice(0, last);
            while (rest.Length != 0)
            {
                var sep = rest.IndexOf(Separator);
                var part = sep < 0 ? rest : rest.Slice(0, sep);
                namespaces.Add(new Name(part.ToString()));
                rest = sep < 0 ? ReadOnlySpan<char>.Empty : rest.Slice(sep + 1);
            }

            return new QualifiedName(new Name(name.Slice(last + 1).ToString()), namespaces.ToArray(), fullyQualified);
        }

        /// <summary>
        /// Whether the name has no parts.
        /// </summary>
        public bool IsEmpty() => string.IsNullOrEmpty(Name.Value) && Namespaces.Length == 0;

        /// <summary>
        /// Whether every part of the name is a valid PHP identifier.
        /// </summary>
        public bool IsValid()
        {
            if (!IsValidIdentifier(Name.Value))
            {
                return false;
            }

            foreach (var ns in Namespaces)
            {
                if (!IsValidIdentifier(ns.Value)) return false;
            }

            return true;
        }

        static bool IsValidIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value) || char.IsDigit(value[0]))
            {
                return false;
            }

            foreach (var c in value)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c >= 0x80)) return false;
            }

            return true;
        }

        #region Aliases

        /// <summary>
        /// Resolves <paramref name="qname"/> through the <c>use</c> aliases and the current namespace.
        /// </summary>
        public static QualifiedName TranslateAlias(QualifiedName qname, AliasKind kind, Dictionary<Alias, QualifiedName> aliases, QualifiedName? currentNamespace)
        {
            TryTranslateAlias(qname, kind, aliases, currentNamespace, out var translated);
            return translated;
        }

        /// <summary>
        /// Resolves <paramref name="qname"/> through the <c>use</c> type aliases and the current namespace.
        /// </summary>
        /// <returns>Whether an alias was used.</returns>
        public static bool TryTranslateAlias(QualifiedName qname, NamingContext naming, out QualifiedName translated)
            => TryTranslateAlias(qname, AliasKind.Type, naming?.Aliases, naming?.CurrentNamespace, out translated);

        /// <summary>
        /// Resolves <paramref name="qname"/> through the <c>use</c> aliases and the current namespace.
        /// A simple name looks up an alias of given <paramref name="kind"/>; a qualified name looks up its
        /// first part among the type (namespace) aliases. Fully qualified and reserved names stay as they are.
        /// </summary>
        /// <returns>Whether an alias was used.</returns>
        public static bool TryTranslateAlias(QualifiedName qname, AliasKind kind, Dictionary<Alias, QualifiedName> aliases, QualifiedName? currentNamespace, out QualifiedName translated)
        {
            if (qname.IsFullyQualifiedName || qname.IsReservedClassName)
            {
                translated = qname;
                return false;
            }

            if (aliases != null && aliases.Count != 0)
            {
                if (qname.IsSimpleName)
                {
                    if (aliases.TryGetValue(new Alias(qname.Name, kind), out var alias))
                    {
                        translated = new QualifiedName(alias.Name, alias.Namespaces, true);
                        return true;
                    }
                }
                else if (aliases.TryGetValue(new Alias(qname.Namespaces[0], AliasKind.Type), out var prefix))
                {
                    // A\B with "use X\Y as A" gives X\Y\B
                    var namespaces = new Name[prefix.Namespaces.Length + qname.Namespaces.Length];
                    prefix.Namespaces.CopyTo(namespaces, 0);
                    namespaces[prefix.Namespaces.Length] = prefix.Name;
                    System.Array.Copy(qname.Namespaces, 1, namespaces, prefix.Namespaces.Length + 1, qname.Namespaces.Length - 1);
                    translated = new QualifiedName(qname.Name, namespaces, true);
                    return true;
                }
            }

            if (currentNamespace.HasValue)
            {
                var ns = currentNamespace.Value;
                var prefixLength = ns.Namespaces.Length + (string.IsNullOrEmpty(ns.Name.Value) ? 0 : 1);
                var namespaces = new Name[prefixLength + qname.Namespaces.Length];
                ns.Namespaces.CopyTo(namespaces, 0);
                if (prefixLength > ns.Namespaces.Length) namespaces[ns.Namespaces.Length] = ns.Name;
                qname.Namespaces.CopyTo(namespaces, prefixLength);
                translated = new QualifiedName(qname.Name, namespaces, true);
            }
            else
            {
                translated = new QualifiedName(qname.Name, qname.Namespaces, true);
            }

            return false;
        }

        #endregion

        /// <summary>
        /// The name with its namespaces, without a leading <c>\</c>.
        /// </summary>
        public override string ToString()
        {
            if (Namespaces.Length == 0)
            {
                return Name.Value ?? string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var ns in Namespaces)
            {
                sb.Append(ns.Value).Append(Separator);
            }

            return sb.Append(Name.Value).ToString();
        }

        /// <summary>
        /// The name followed by a member access: <c>A\B::member</c> or, for an instance member, <c>A\B-&gt;member</c>.
        /// </summary>
        public string ToString(Name? memberName, bool instance = false)
        {
            var str = ToString();
            return memberName.HasValue ? str + (instance ? "->" : "::") + memberName.Value.Value : str;
        }

        public bool Equals(QualifiedName other)
        {
            if (!Name.Equals(other.Name) || Namespaces.Length != other.Namespaces.Length)
            {
                return false;
            }

            for (int i = 0; i < Namespaces.Length; i++)
            {
                if (!Namespaces[i].Equals(other.Namespaces[i])) return false;
            }

            return true;
        }

        public override bool Equals(object obj) => obj is QualifiedName other && Equals(other);

        public override int GetHashCode()
        {
            var hash = Name.GetHashCode();
            foreach (var ns in Namespaces)
            {
                hash = unchecked(hash * 31 + ns.GetHashCode());
            }
            return hash;
        }

        public static bool operator ==(QualifiedName left, QualifiedName right) => left.Equals(right);

        public static bool operator !=(QualifiedName left, QualifiedName right) => !left.Equals(right);
    }
}
