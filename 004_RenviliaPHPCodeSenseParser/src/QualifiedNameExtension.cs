using System;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

#nullable enable

namespace Renvilia.PHP.CodeSense.Parser
{
    public static class QualifiedNameExtension
    {
        public const string SeparatorString = @"\";

        /// <summary>
        /// Gets <see cref="QualifiedName"/> that starts with leading namespace separator <c>\</c>.
        /// </summary>
        public static string ToFQNString(this QualifiedName qn) => SeparatorString + qn.ToString();

        /// <summary>
        /// Gets <see cref="QualifiedName"/> that starts with leading namespace separator <c>\</c>.
        /// </summary>
        public static QualifiedName MakeQualifiedName(string name, bool fullyQualified)
            => QualifiedName.Parse(name, fullyQualified);

        /// <summary>
        /// Constructs qualified name from strings.
        /// </summary>
        public static QualifiedName MakeQN(string name)
        {
            return new QualifiedName(new Name(name));
        }

        /// <summary>
        /// Constructs qualified name from strings.
        /// </summary>
        public static QualifiedName MakeQN(params string[] names)
            => MakeQN(names.AsSpan());

        /// <summary>
        /// Constructs qualified name from strings.
        /// </summary>
        public static QualifiedName MakeQN(ReadOnlySpan<string> names)
        {
            // Length zero covers both an empty array and a default span; either yields a qualified
            // name holding only the empty base name.
            if (names == null || names.Length == 0)
            {
                return new QualifiedName(Name.EmptyBaseName);
            }

            // The last element is the simple name and all earlier elements are its qualifiers, so
            // {"A","B","C"} gives C with qualifiers A, B.
            var name = new Name(names[names.Length - 1]);
            var qualifiers = Name.EmptyNames;

            // A single element keeps the shared empty qualifier array instead of allocating a
            // zero-length one.
            if (names.Length > 1)
            {
                qualifiers = new Name[names.Length - 1];
                for (int i = 0; i < qualifiers.Length; i++)
                {
                    qualifiers[i] = new Name(names[i]);
                }
            }

            return new QualifiedName(name, qualifiers);
        }

        /// <summary>
        /// Gets value indicating the name is an empty name.
        /// </summary>
        public static bool IsEmpty(QualifiedName qname) => SyntaxFacts.IsEmpty(qname);

        public static bool IsAnonymousClassName(this QualifiedName qname)
        {
            // Anonymous classes are recognised only by this ordinal prefix on a simple name; a
            // qualified name never matches.
            return qname.IsSimpleName && qname.Name.Value.StartsWith("class@anonymous", StringComparison.Ordinal);
        }

        /// <summary>
        /// Translates the name to full name with regards to given namespace.
        /// </summary>
        public static QualifiedName FullName(this Name name, NamespaceDecl ns) => NameUtils.MakeQualifiedName(name, ns);

        /// <summary>
        /// Translates the type name. Used for type hints that should NOT resolve to global constants or functions.
        /// </summary>
        public static QualifiedName TranslateTypeName(this QualifiedName qname, NamingContext naming)
            => Translate(qname, naming);

        /// <summary>
        /// Gets <see cref="QualifiedName"/> with respect to given namespace where it is called from.
        /// Used to resolve name a function.
        /// Gets [Translated, OriginalFQN] (Are both same when no namespaces)
        /// </summary>
        public static TranslatedQualifiedName TranslateFunctionName(this QualifiedName qname, Text.Span span, NamingContext naming)
        {
            QualifiedName name;
            QualifiedName? fullName = null;
            // An already fully qualified name is returned unchanged and no fallback name is
            // produced.
            if (qname.IsFullyQualifiedName)
            {
                // /name -> name
                name = qname;
            }
            else if (qname.IsSimpleName && naming.TryGetAlias(qname.Name, AliasKind.Function, out name))
            {
                // name -> alias
            }
            else
            {
                // A function name that is not aliased resolves against the current namespace only;
                // type aliases are not consulted.
                name = Translate(qname, naming, nsonly: true);
                // Inside a namespace a simple function name gets a second, global candidate, so a
                // caller can try N\f first and then \f.
                if (qname.IsSimpleName && !qname.IsFullyQualifiedName && naming != null && naming.CurrentNamespace.HasValue)
                {
                    // Global function name
                    fullName = new QualifiedName(qname.Name, Array.Empty<Name>(), true);
                }
            }

            return new TranslatedQualifiedName(name, span, qname, fullName);
        }

        /// <summary>
        /// Gets <see cref="QualifiedName"/> with respect to given namespace where it is called from.
        /// Used to resolve name a constant.
        /// </summary>
        public static TranslatedQualifiedName TranslateConstName(this QualifiedName qname, Text.Span span, NamingContext naming)
        {
            QualifiedName name;
            QualifiedName? fullName = null;
            if (qname.IsFullyQualifiedName)
            {
                // /name -> name
                name = qname;
            }
            else if (qname.IsSimpleName && naming.TryGetAlias(qname.Name, AliasKind.Constant, out name))
            {
                // name -> alias
            }
            else
            {
                // Constants follow the same resolution as functions: namespace only, with no type
                // aliases.
                name = Translate(qname, naming, nsonly: true);
                if (qname.IsSimpleName && !qname.IsFullyQualifiedName && naming != null && naming.CurrentNamespace.HasValue)
                {
                    // Global constant name
                    fullName = new QualifiedName(qname.Name, Array.Empty<Name>(), true);
                }
            }

            // The global candidate built above is passed on as the fallback name for constants.
            return new TranslatedQualifiedName(name, span, qname, fullName);
        }

        /// <summary>
        /// Whether the name, used inside a namespace, also stands for the global function or constant of the same name:
        /// a simple name that is not fully qualified, with a current namespace.
        /// </summary>
        public static bool HasFallbackName(this QualifiedName qname, NamingContext naming)
        {
            return qname.IsSimpleName && !qname.IsFullyQualifiedName && naming != null && naming.CurrentNamespace.HasValue;
        }

        /// <summary>
        /// Gets <see cref="QualifiedName"/> with respect to given namespace where it is called from.
        /// Used to resolve qualified names.
        /// </summary>
        public static QualifiedName Translate(this QualifiedName qname, NamingContext naming, bool nsonly = false)
        {
            // With no namespace and no aliases, every name already resolves to itself, so no
            // translation is needed.
            if (qname.IsFullyQualifiedName || naming == null || (!naming.CurrentNamespace.HasValue && (naming.Aliases == null || naming.Aliases.Count == 0)))
            {
                return qname;
            }

            var aliases = naming.Aliases;
            if (qname.IsSimpleName)
            {
                if (qname.IsReservedClassName)
                {
                    // Reserved class names are never prefixed with a namespace or replaced by an
                    // alias.
                    return qname; // /self, /parent, /static
                }

                if (qname == QualifiedName.True || qname == QualifiedName.False || qname == QualifiedName.Null)
                {
                    // These literal names always resolve globally, even inside a namespace.
                    return new QualifiedName(qname.Name, Array.Empty<Name>(), true); // make it /true, /false, /null
                }

                if (nsonly)
                {
                    // Outside any namespace a simple function or constant name resolves to the
                    // global name.
                    if (!naming.CurrentNamespace.HasValue)
                    {
                        // global function or constant, does not resolve on the namespace
                        return new QualifiedName(qname.Name, Array.Empty<Name>(), true); // add /
                    }

                    // Dropping the aliases makes the lookup below only prepend the current
                    // namespace, so F becomes N\F.
                    aliases = null; // F -> N\F
                }
            }

            return QualifiedName.TranslateAlias(qname, AliasKind.Type, aliases, naming.CurrentNamespace);
        }
    }
}
