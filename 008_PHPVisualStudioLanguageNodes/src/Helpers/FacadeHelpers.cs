/*
 * Finds the service accessor string of a facade class. Only a class that is neither abstract nor
 * an interface and whose base class name equals Illuminate\Support\Facades\Facade qualifies. For
 * such a class, the first method named getFacadeAccessor is read. That method's top-level
 * statements are scanned for a return of a string literal or a class-constant use. An empty string
 * stands for "no accessor found".
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    static class FacadeHelpers
    {
        public static readonly Name s_getFacadeAccessor = new Name("getFacadeAccessor");
        public static readonly QualifiedName s_FacadeQN = QualifiedNameExtension.MakeQN("Illuminate", "Support", "Facades", "Facade");
        static readonly Name s_realtimeFacadePrefix = new Name("Facades");

        public static bool TryGetFacadeAccessor(TypeDecl tdecl, out string accessor)
        {
            accessor = ResolveFacadeAccessor(tdecl);
            // An accessor that is an empty literal also reports false, the same as having no
            // accessor at all.
            return accessor.Length != 0;
        }

        static string ResolveFacadeAccessor(TypeDecl tdecl)
        {
            if ((tdecl.MemberAttributes & (PhpMemberAttributes.Abstract | PhpMemberAttributes.Interface)) == default(PhpMemberAttributes)
                && tdecl.BaseClass != null && tdecl.BaseClass.ClassName == s_FacadeQN)
            {
                // inspect method getFacadeAccessor()
                var members = tdecl.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i] is MethodDecl m && m.Name == s_getFacadeAccessor)
                    {
                        // The first method with the matching name decides the result: if its
                        // returns yield nothing usable, the remaining members are not searched.
                        return GetReturnedString(m) ?? string.Empty;
                    }
                }

            }

            return string.Empty;
        }

        /// <summary>
        /// Reads an expression returned as T_CONSTANT_ENCAPSED_STRING or class::const
        /// </summary>
        static string GetReturnedString(MethodDecl method)
        {
            if (method != null)
            {
                var body = method.Body;
                if (body != null && body.Statements != null)
                {
                    for (int i = 0; i < body.Statements.Length; i++)
                    {
                        // Only the body's direct statements are checked, so a return inside a
                        // nested block is never seen. A return whose expression fits neither form
                        // is skipped in favour of later ones.
                        if (body.Statements[i] is JumpStmt stmt && stmt.Type == JumpStmt.Types.Return)
                        {
                            if (stmt.Expression is StringLiteral s) return s.Value; // returns a string
                            // For a class-constant use such as X::CONST, the referenced class name
                            // is returned rather than the constant's value.
                            if (stmt.Expression.IsClassConstUse(out var tref) && tref is INamedTypeRef n) // class:: const
                            {
                                return n.ClassName.ToString();
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
