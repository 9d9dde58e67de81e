using System;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax.CodeGenerator
{
    /// <summary>
    /// Contains extension method to generate PHP code from a syntax tree.
    /// </summary>
    public static class CodeGeneratorExtensions
    {
        /// <summary>
        /// Represents a CodeGenerator implementation converting language elements to output PHP code.
        /// </summary>
        sealed class CodeGeneratorImpl : CodeGenerator
        {
            /// <summary>
            /// Gets the target output builder.
            /// </summary>
            readonly System.Text.StringBuilder _output;

            /// <summary>
            /// Optional naming context.
            /// </summary>
            readonly NamingContext _naming;

            /// <summary>
            /// The naming context may be null; name shortening is then skipped and every qualified
            /// name is written in full.
            /// </summary>
            public CodeGeneratorImpl(System.Text.StringBuilder output, NamingContext naming)
            {
                _output = output ?? throw new ArgumentNullException(nameof(output));

                this._naming = naming;
            }

            protected override void Output(Tokens token, string value)
            {
                // A space is inserted only when two identifier characters would touch, so "new"
                // followed by "Foo" becomes "new Foo" instead of "newFoo", while punctuation stays
                // unspaced.
                if (_output.Length != 0 && value.Length != 0 && IsIdentifierChar(value[0]) && IsIdentifierChar(_output[_output.Length - 1]))
                {
                    _output.Append(' ');
                }

                _output.Append(value);
            }

            static bool IsIdentifierChar(char ch) => (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '_';

            protected override void OutputBetween(Tokens t1, Tokens t2)
            {
                // A function keyword gets a leading space unless it follows "=", a comma or
                // nothing at all (token 0), which keeps "= function" and argument lists compact.
                if (t2 == Tokens.T_FUNCTION && t1 != Tokens.T_EQUAL && t1 != Tokens.T_COMMA && t1 != 0)
                {
                    _output.Append(' ');
                }
            }

            public override void VisitTranslatedTypeRef(TranslatedTypeRef x)
            {
                VisitQualifiedName(x.ClassName);
            }

            public override void VisitQualifiedName(QualifiedName qname)
            {
                // Reserved names such as self or static are never rewritten, since they have no
                // namespace to strip or alias to match.
                if (_naming != null && !qname.IsReservedClassName)
                {
                    // strip current namespace
                    if (_naming.CurrentNamespace.HasValue && qname.Namespaces.AsSpan().SequenceEqual(_naming.CurrentNamespace.Value.Namespaces.AsSpan()))
                    {
                        qname = new QualifiedName(qname.Name);
                    }
                    // use an alias
                    else if (_naming.Aliases != null)
                    {
                        foreach (var alias in _naming.Aliases)
                        {
                            // Only type aliases are considered, and the first matching alias wins;
                            // function and constant aliases never shorten a class name.
                            if (alias.Key.Kind == AliasKind.Type && alias.Value == qname)
                            {
                                qname = new QualifiedName(alias.Key.Name);
                                break;
                            }
                        }
                    }
                }

                base.VisitQualifiedName(qname);
            }
        }

        /// <summary>
        /// Produces a printable string representation of the given element.
        /// </summary>
        /// <param name="element">The element being used to generate the string.</param>
        /// <param name="naming">Information about aliases etc.</param>
        /// <returns>A code string representing the element.</returns>
        public static string GenerateCode(this ILangElement element, NamingContext naming = null)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            // The builder comes from a shared pool and is returned in finally, so it goes back
            // even when visiting throws; the string is taken before it is freed.
            var result = Renvilia.PHP.DocComments.ObjectPool.ObjectPools.StringBuilder.Allocate();
            try
            {
                new CodeGeneratorImpl(result, naming).VisitElement(element);
                return result.ToString();
            }
            finally
            {
                Renvilia.PHP.DocComments.ObjectPool.ObjectPools.StringBuilder.Free(result);
            }
        }

        /// <summary>
        /// Produces a printable string representation of the given traits.
        /// Can return multiple <c>use</c> statements.
        /// </summary>
        /// <param name="traits">The traits being used to generate the string.</param>
        /// <returns>A code string representing the element.</returns>
        public static string GenerateCode(this TraitsUse[] traits, NamingContext naming = null)
        {
            if (traits == null || traits.Length == 0)
            {
                return string.Empty;
            }

            var result = string.Empty;

            for (int i = 0; i < traits.Length; i++)
            {
                if (i != 0) result += "\n";

                // Only use tags from the trait's doc comment are kept; when there are none, no doc
                // block is written.
                var phpdoc = traits[i].GetPHPDoc();
                if (phpdoc != null)
                {
                    var tags = string.Empty;
                    foreach (var t in phpdoc.OfType<Renvilia.PHP.DocComments.Tags.UseTag>())
                    {
                        if (tags.Length != 0) tags += "\n";
                        tags += $" * {t}";
                    }

                    if (tags.Length != 0)
                    {
                        // Together with the separator added at the top of the loop, a doc block
                        // after an earlier trait is preceded by a blank line.
                        if (result.Length != 0) result += "\n";
                        result += "/**\n" + tags + "\n */\n";
                    }
                }

                // Each trait is generated without the naming context, so trait names are never
                // shortened.
                result += GenerateCode(traits[i]);
            }

            return result;
        }
    }
}
