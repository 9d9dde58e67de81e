/*
 * Helpers that turn PHPDoc and type information into editor text. They convert doc comment text to
 * Markdown and type references or type masks to PHPDoc type strings. They also test whether a
 * position falls inside a type name in a doc block. The TypeRef overload recurses through union,
 * intersection and nullable references and resolves class names against the given naming context.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.DocComments.Text;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Linq;
using PHP.VisualStudio.Language.Nodes;


namespace Renvilia.LanguageServer.Utils
{
    static class PHPDocUtils
    {
        public static string DocCommentTextToMarkdown(string docCommentText)
        {
            // Null, empty or whitespace-only text yields an empty string without parsing.
            if (string.IsNullOrWhiteSpace(docCommentText))
                return string.Empty;
            var doctext = DocBlockTextFactory.Create(docCommentText);
            return doctext.ToMarkdown();
        }

        /// <summary>
        /// Converts type reference into PHPDoc type names - used by phpstan with "short" namings.
        /// </summary>
        public static string ToPHPDocTypeName(this Renvilia.PHP.ControlFlow.TypeRef.TypeRefContext ctx, TypeRefMask t, NamingContext naming, bool fqn = false)
        {
            // Delegates to the context's ToString with short type names, PHPDoc array syntax and
            // the Mark null syntax, resolved against naming.
            return ctx.ToString(t, preferShortTypeNames: true, phpDocArrayTypes: true, nullTypeSyntax: Renvilia.PHP.ControlFlow.TypeRef.TypeRefContext.NullTypeSyntax.Mark, naming: naming);
        }

        /// <summary>
        /// Encodes the PHP type reference in a PHPDoc compatible way.
        /// </summary>
        public static string ToPHPDocTypeName(this TypeRef a, bool nullable, NamingContext naming, bool fqn = false)
        {
            // Union and intersection members are joined with '|' or '&', and each member is
            // rendered with nullable false. A multiple reference with no members falls through to
            // the checks below.
            if (a is MultipleTypeRef mt && mt.MultipleTypes.Count > 0)
            {
                return string.Join(a is IntersectionTypeRef ? '&' : '|', mt.MultipleTypes.Select(t => ToPHPDocTypeName(t, false, naming, fqn)));
            }

            if (a is INamedTypeRef ctr)
            {
                // primitive type as keyword is reserved, cloning PrimitiveTypeRef needed
                if (a is NullableTypeRef nt)
                {
                    // A nullable named reference is rendered as its target with nullable set,
                    // which appends the null type to the target's name.
                    return ToPHPDocTypeName(nt.TargetType, true, naming, fqn);
                }

                // With fqn, a single backslash is prefixed only when the naming context has a
                // current namespace. Without fqn, the class name is shortened through
                // NameUtils.ToShortString against the naming context.
                var curns = naming != null && naming.CurrentNamespace.HasValue ? '\\'.ToString() : string.Empty;
                var tname = fqn ? $"{curns}{ctr.ClassName}" : Renvilia.PHP.ControlFlow.NameUtils.ToShortString(ctr.ClassName, AliasKind.Class, naming);

                if (nullable)
                {
                    // A nullable named type becomes a union with null: the type name, then '|',
                    // then the null type's name.
                    tname += "|" + QualifiedName.Null.ToString();
                }

                return tname;
            }
            else if (a is PrimitiveTypeRef pt)
            {
                return pt.ToString();
            }
            else
            {
                // Other reference kinds yield null, which callers have to handle.
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the position lies inside the doc block, inside one of its
        /// entries, and inside that entry's type name span when the entry is a TypeVarDescTag. A
        /// null block or a negative position gives false.
        /// </summary>
        public static bool IsInTypeName(this IDocBlock phpDoc, int position)
        {
            bool IsIn(Renvilia.PHP.Text.Span textSpan, int pos)
            {
                // Both ends are inclusive, so a position equal to End, just after the type name's
                // last character, still counts.
                return pos >= textSpan.Start && pos <= textSpan.End;
            }

            if (phpDoc != null && position >= 0)
            {
                if (phpDoc.Span.Contains(position))
                {
                    foreach (var entries in phpDoc)
                    {
                        if (entries.Span.Contains(position))
                        {
                            if (entries is TypeVarDescTag typeVarDesc)
                            {
                                if (IsIn(typeVarDesc.TypeNameSpan, position))
                                    return true;

                                if (entries is TypeImportTag typeImportTag)
                                {
                                    return IsIn(typeImportTag.ImportedTypeSpan, position) ||
                                        IsIn(typeImportTag.ImportedTypeSpan, position);
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
