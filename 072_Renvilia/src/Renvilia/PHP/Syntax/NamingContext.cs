using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Kind of a <c>use</c> alias.
    /// </summary>
    public enum AliasKind
    {
        /// <summary><c>use A\B;</c>, for classes, interfaces, traits, enums and namespaces.</summary>
        Type,
        /// <summary><c>use function A\b;</c></summary>
        Function,
        /// <summary><c>use const A\B;</c></summary>
        Constant,
        /// <summary>Other names of <see cref="Type"/>: a class or a namespace alias.</summary>
        Class = Type,
        Namespace = Type,
        /// <summary>Other name of <see cref="Constant"/>.</summary>
        Const = Constant,
    }

    /// <summary>
    /// An alias name together with its kind; the key of <see cref="NamingContext.Aliases"/>.
    /// </summary>
    public readonly struct Alias : IEquatable<Alias>
    {
        public Name Name { get; }

        public AliasKind Kind { get; }

        public Alias(Name name, AliasKind kind)
        {
            Name = name;
            Kind = kind;
        }

        public bool Equals(Alias other)
            => Kind == other.Kind && (Kind == AliasKind.Constant
                ? string.Equals(Name.Value, other.Name.Value, StringComparison.Ordinal)   // constant names are case-sensitive
                : Name.Equals(other.Name));

        public override bool Equals(object obj) => obj is Alias other && Equals(other);

        public override int GetHashCode() => Name.GetHashCode() ^ (int)Kind;

        public override string ToString() => $"{Kind} {Name}";
    }

    /// <summary>
    /// The current namespace and the <c>use</c> aliases at a place in the code.
    /// </summary>
    public class NamingContext
    {
        /// <summary>
        /// The current namespace, <c>null</c> in the global namespace.
        /// </summary>
        public readonly QualifiedName? CurrentNamespace;

        /// <summary>
        /// The aliases; <c>null</c> until the first one is added.
        /// </summary>
        public Dictionary<Alias, QualifiedName> Aliases { get; private set; }

        public NamingContext(QualifiedName? currentNamespace)
        {
            // a namespace has the empty base name
            if (currentNamespace.HasValue && !string.IsNullOrEmpty(currentNamespace.Value.Name.Value))
            {
                var ns = currentNamespace.Value;
                var names = new Name[ns.Namespaces.Length + 1];
                ns.Namespaces.CopyTo(names, 0);
                names[names.Length - 1] = ns.Name;
                currentNamespace = new QualifiedName(Name.EmptyBaseName, names, true);
            }

            CurrentNamespace = currentNamespace;
        }

        bool AddAlias(Name alias, AliasKind kind, QualifiedName qname)
        {
            var aliases = Aliases ??= new Dictionary<Alias, QualifiedName>();
            var key = new Alias(alias, kind);
            if (aliases.ContainsKey(key))
            {
                return false;
            }

            aliases.Add(key, qname);
            return true;
        }

        /// <summary>
        /// Adds a type (or namespace) alias. Returns <c>false</c> where the alias is in use already.
        /// </summary>
        public bool AddAlias(Name alias, QualifiedName qname) => AddAlias(alias, AliasKind.Type, qname);

        /// <summary>
        /// Adds a function alias. Returns <c>false</c> where the alias is in use already.
        /// </summary>
        public bool AddFunctionAlias(Name alias, QualifiedName qname) => AddAlias(alias, AliasKind.Function, qname);

        /// <summary>
        /// Adds a constant alias. Returns <c>false</c> where the alias is in use already.
        /// </summary>
        public bool AddConstantAlias(Name alias, QualifiedName qname) => AddAlias(alias, AliasKind.Constant, qname);

        /// <summary>
        /// Gets the name that <paramref name="alias"/> of given <paramref name="kind"/> stands for.
        /// </summary>
        public bool TryGetAlias(Name alias, AliasKind kind, out QualifiedName qname)
        {
            if (Aliases != null && Aliases.TryGetValue(new Alias(alias, kind), out qname))
            {
                return true;
            }

            qname = default;
            return false;
        }
    }
}
