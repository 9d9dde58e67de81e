/*
 * Helpers for qualified names. Range copies a slice of a name's parts into a new qualified name.
 * The namespace parts sit at positions 0 to Namespaces.Length-1, and the final name sits at
 * Namespaces.Length. ResolveSymbolName splits a parsed see tag into type, function and property
 * references. The remaining members wrap existing name APIs for building full names, checking
 * identifiers and translating aliases.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Refactoring.Helpers
{
    internal static class NameUtils
    {
        /// <summary>
        /// Builds a new instance on every access.
        /// </summary>
        public static QualifiedName EmptyQualifiedName => new QualifiedName(Name.EmptyBaseName);

        /// <summary>
        /// Only the base name is tested, so a name with namespaces but an empty base name counts as
        /// empty.
        /// </summary>
        public static bool IsEmpty(QualifiedName qname) => string.IsNullOrEmpty(qname.Name.Value);

        public static QualifiedName FullTypeName(this TypeDecl t) => t.QualifiedName;

        public static QualifiedName MakeQualifiedName(Name name, NamespaceDecl ns) => name.FullName(ns);

        public static QualifiedName MakeQualifiedName(TypeDecl type) => type.QualifiedName;

        /// <summary>
        /// Creates a qualified name made of a range of parts of given qualified name.
        /// </summary>
        /// <param name="from">Index of first part.</param>
        /// <param name="count">Number of parts, or a negative number for all remaining parts.</param>
        public static QualifiedName Range(this QualifiedName qn, int from, int count = -1)
        {
            // For A\B\C\Foo (namespaces A, B and C, name Foo): Range(1,2) gives B\C, Range(2)
            // gives C\Foo, and Range(3) gives Foo through the shortcut below. A count of 0, or a
            // start beyond Namespaces.Length+1, gives an empty name.
            if (count == 0 || from > qn.Namespaces.Length + 1)
            {
                return new QualifiedName(Name.EmptyBaseName);
            }
            else if (from == 0 && count < 0)
            {
                return qn;
            }
            else if (from < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(from));
            }

            if (from == qn.Namespaces.Length)
            {
                return new QualifiedName(qn.Name);
            }

            // The capacity comes from count, and a negative count (take all) starts at capacity 0.
            var strings = new ValueList<string>(Math.Max(0, count));

            var position = from;
            // A negative count never reaches 0, so the loop runs until the base name is appended
            // and it breaks.
            while (count != 0)
            {
                if (position >= qn.Namespaces.Length)
                {
                    if (position == qn.Namespaces.Length)
                    {
                        strings.Add(qn.Name.Value);
                        break;
                    }
                    else
                    {
                        // unexpected
                        break;
                    }
                }
                else
                {
                    strings.Add(qn.Namespaces[position].Value);
                }

                position++;
                count--;
            }

            return QualifiedNameExtension.MakeQN(strings.AsSpan());
        }

        public static bool ResolveSymbolName(this SeeTag see, out QualifiedNameRef typename, out QualifiedNameRef fnname, out VariableNameRef propname)
        {
            propname = default;

            if (SeeTag.ParseSee(see.Text, see.TextSpan.Start, out var desc, out var descspan, out typename, out var alternative, out fnname, out var returnedTypename))
            {
                // A type followed by an alternative part is read as Type::member.
                if (typename.HasValue && alternative.HasValue)
                {
                    // An alternative starting with "$" becomes a property reference with the "$"
                    // stripped. Any other alternative replaces fnname as a function name with no
                    // namespace parts.
                    if (!string.IsNullOrEmpty(alternative.Name.Value) &&
                        alternative.Name.Value[0] == '$')
                    {
                        propname = new VariableNameRef(alternative.Span, alternative.Name.Value.Substring(1));
                    }
                    else
                    {
                        fnname = new QualifiedNameRef(alternative.Span, alternative.Name, Name.EmptyNames, false);
                    }
                }
                else if (returnedTypename.HasValue)
                {
                    // With no Type::member pair, a returned type name from the parse is used as
                    // the function name.
                    fnname = returnedTypename;
                }

                // A successful parse still returns false unless a type or function name was found.
                return typename.HasValue || fnname.HasValue;
            }

            return false;
        }

        public static bool IsValidIdentifier(string value) => SyntaxFacts.IsValidIdentifier(value.AsSpan(), false);

        public static bool TryTranslateAlias(this NamingContext naming, QualifiedName qname, AliasKind kind, out QualifiedName translated)
        {
            // A null naming context passes null aliases and a null current namespace.
            return QualifiedName.TryTranslateAlias(qname, kind, naming?.Aliases, naming?.CurrentNamespace, out translated);
        }
    }
}
