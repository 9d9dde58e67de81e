using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.CodeSense.Completion
{
    /// <summary>
    /// Helper methods for <see cref="INodeItem"/>
    /// </summary>
    public static class NodeItemExtensions
    {
        /// <summary>
        /// Convert a <see cref="NodeKind"/> to the corresponding <see cref="AliasKind"/>.
        /// </summary>
        /// <param name="nodeKind">The node kind to convert.</param>
        /// <param name="kind">The resulting alias kind.</param>
        /// <returns>True if the conversion was successful, false otherwise.</returns>
        public static bool TryGetAliasKind(this NodeKind nodeKind, out AliasKind kind)
        {
            // Variables are never aliased, so any kind carrying the Variable flag falls through to
            // the failure result.
            if ((nodeKind & NodeKind.Variable) == 0)
            {
                // Masking with KeywordLower keeps only the bits that identify constant, function
                // or class, so extra flags on the kind do not defeat the match.
                switch (nodeKind & NodeKind.KeywordLower)
                {
                    case NodeKind.Constant:
                        kind = AliasKind.Constant;
                        return true;

                    case NodeKind.Function:
                        kind = AliasKind.Function;
                        return true;

                    case NodeKind.Class:
                        kind = AliasKind.Type;
                        return true;
                }
            }

            // The value -1 is outside the mapped kinds and is only a placeholder; callers must
            // check the returned flag before using kind.
            kind = (AliasKind)(-1);
            return false;
        }
    }

    /// <summary>
    /// Represents lookup table for <see cref="NamingContext"/> for faster <see cref="NodeKind"/> to <see cref="Syntax.AliasKind"/> checks.
    /// </summary>
    public readonly struct NamingContextLookup
    {
        /// <summary>
        /// The original naming context.
        /// </summary>
        public NamingContext NamingContext { get; }

        /// <summary>
        /// The lookup for <see cref="AliasKind.Type"/>.
        /// </summary>
        public Dictionary<QualifiedName, Name>? TypeAliasesLookup { get; }

        /// <summary>
        /// The lookup for <see cref="AliasKind.Constant"/>.
        /// </summary>
        public Dictionary<QualifiedName, Name>? ConstantAliasesLookup { get; }

        /// <summary>
        /// The lookup for <see cref="AliasKind.Function"/>.
        /// </summary>
        public Dictionary<QualifiedName, Name>? FunctionAliasesLookup { get; }

        NamingContextLookup(NamingContext namingContext,
            Dictionary<QualifiedName, Name>? typeLookup,
            Dictionary<QualifiedName, Name>? constLookup,
            Dictionary<QualifiedName, Name>? functionLookup)
        {
            NamingContext = namingContext;
            TypeAliasesLookup = typeLookup;
            ConstantAliasesLookup = constLookup;
            FunctionAliasesLookup = functionLookup;
        }

        /// <summary>
        /// Create a <see cref="NamingContextLookup"/> from <see cref="NamingContext"/>.
        /// </summary>
        /// <param name="namingContext">The naming context to map.</param>
        public static NamingContextLookup Create(NamingContext namingContext)
        {
            // Each table stays null until an alias of its kind appears, so a context without
            // aliases allocates nothing.
            Dictionary<QualifiedName, Name>? typeLookup = null, constLookup = null, functionLookup = null;

            // Empty contexts and contexts with no aliases produce a lookup whose three tables are
            // all null.
            if (!NameUtils.IsEmpty(namingContext) && namingContext.Aliases != null && namingContext.Aliases.Count != 0)
            {
                foreach (var pair in namingContext.Aliases)
                {
                    Dictionary<QualifiedName, Name> lookup;
                    // Any alias kind other than the three handled ones is treated as an error
                    // rather than silently dropped.
                    switch (pair.Key.Kind)
                    {
                        case Syntax.AliasKind.Type:
                            lookup = typeLookup ??= new Dictionary<QualifiedName, Name>();
                            break;
                        case Syntax.AliasKind.Function:
                            lookup = functionLookup ??= new Dictionary<QualifiedName, Name>();
                            break;
                        case Syntax.AliasKind.Constant:
                            lookup = constLookup ??= new Dictionary<QualifiedName, Name>();
                            break;
                        default:
                            throw new InvalidOperationException($"Unhandled value {pair.Key.Kind}");
                    }

                    // The table is keyed by the imported full name and maps to the alias name. If
                    // two aliases import the same full name, the one enumerated later replaces the
                    // earlier.
                    lookup[pair.Value] = pair.Key.Name;
                }
            }

            return new NamingContextLookup(namingContext, typeLookup, constLookup, functionLookup);
        }

        /// <summary>
        /// Element-wise comparison of namespace segments. The reference check lets identical
        /// arrays, including two uses of the shared empty array, return early.
        /// </summary>
        static bool Equals(Name[] values, Name[] other)
        {
            if (values == other)
            {
                return true;
            }

            if (values.Length != other.Length)
            {
                return false;
            }

            for (int i = 0; i < values.Length; i++)
            {
                if (!values[i].Equals(other[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tests whether the symbol is available at the usage place.
        /// That means the simple name was imported or is available in the current namespace. Qualified names are not tested.
        /// </summary>
        /// <param name="symbol">The symbol to search in the naming context.</param>
        /// <returns>If the symbol is available with a simple name.</returns>
        public bool IsImportedInNaming(INode symbol)
        {
            var kind = symbol.Kind;
            // Variables are never reported as imported.
            if ((kind & NodeKind.Variable) == 0)
            {
                if (symbol is INodeWithQualifiedName node)
                {
                    var name = node.QualifiedName;

                    // symbol declared in the current namespace
                    if (Equals(NamingContext.CurrentNamespace?.Namespaces ?? Name.EmptyNames, name.Namespaces))
                    {
                        return true;
                    }

                    if (kind.TryGetAliasKind(out var aliasKind))
                    {
                        // Only the existence of an alias matters here; the alias name is
                        // discarded.
                        if (HasAlias(aliasKind, name, out var _))
                        {
                            return true;
                        }

                        // A function or constant with no namespace qualification resolves from the
                        // global scope even inside another namespace, so its short name is usable.
                        // Types do not get this fallback.
                        if (name.IsSimpleName && (aliasKind == Syntax.AliasKind.Function || aliasKind == Syntax.AliasKind.Constant))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // no specifics, we assume it's correct, global for example
                        return true;
                    }
                }
            }

            // Reached for variables, for nodes without a qualified name, and for types or
            // qualified functions and constants that are neither in the current namespace nor
            // aliased.
            return false;
        }

        /// <summary>
        /// Tests whether the name has an alias. The alias kind is also checked.
        /// </summary>
        /// <param name="kind">The <see cref="Syntax.AliasKind"/> to check.</param>
        /// <param name="name">The name to check for in the alias.</param>
        /// <param name="alias">The alias name.</param>
        /// <returns>If the name has an alias.</returns>
        public bool HasAlias(AliasKind kind, QualifiedName name, out Name alias)
        {
            // alias is default whenever the method returns false.
            alias = default;

            Dictionary<QualifiedName, Name>? lookup;
            switch (kind)
            {
                case Syntax.AliasKind.Type:
                    lookup = TypeAliasesLookup;
                    break;
                case Syntax.AliasKind.Constant:
                    lookup = ConstantAliasesLookup;
                    break;
                case Syntax.AliasKind.Function:
                    lookup = FunctionAliasesLookup;
                    break;

                default:
                    return false;
            }

            // A null table means no alias of that kind was declared, so the lookup reports no
            // alias.
            return lookup != null && lookup.TryGetValue(name, out alias);
        }
    }
}
