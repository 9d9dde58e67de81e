/*
 * Helpers for qualified PHP names. They check whether a naming context adds anything, resolve the
 * self, parent and static keywords against the enclosing type, flatten a name into its parts, and
 * test whether an unqualified name sits inside a current namespace.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;

namespace Renvilia.PHP.CodeSense
{
    internal static class NameUtils
    {
        public static string QualifiedNameSeparatorString => "\\";

        public static bool IsEmpty(this NamingContext ctx)
        {
            // A null context counts as empty, and so does one with no current namespace and no
            // aliases.
            return ctx == null || (!ctx.CurrentNamespace.HasValue && (ctx.Aliases == null || ctx.Aliases.Count == 0));
        }

        public static QualifiedName TranslateReserved(this QualifiedName qname, TypeDecl type)
        {
            if (type != null && qname.IsSimpleName)
            {
                if (qname.IsSelfClassName)
                {
                    return type.QualifiedName;
                }

                // parent resolves only when the type has a base class; otherwise the keyword name
                // is returned unchanged.
                if (qname.IsParentClassName && type.BaseClass != null)
                {
                    return type.BaseClass.ClassName;
                }

                if (qname.IsStaticClassName)
                {
                    return type.QualifiedName; // "static" type is of the class
                }
            }

            return qname;
        }

        public static Name[] ToNameArray(this QualifiedName qname)
        {
            // For example, A\B\C has namespaces [A, B] and name C, which gives [A, B, C].
            var result = new Name[qname.Namespaces.Length + 1];
            Array.Copy(qname.Namespaces, result, qname.Namespaces.Length);
            result[result.Length - 1] = qname.Name;
            return result;
        }

        public static bool HasFallbackName(QualifiedName qname, NamingContext naming)
        {
            return qname.IsSimpleName
                && !qname.IsFullyQualifiedName
                && naming != null && naming.CurrentNamespace.HasValue;
        }
    }
}
