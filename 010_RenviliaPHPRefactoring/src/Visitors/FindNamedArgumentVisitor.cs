using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Finds calls that target one function or method, for locating named arguments by _name.
    /// </summary>
    sealed class FindNamedArgumentVisitor : FindReferenceVisitor
    {
        readonly VariableName _name;
        readonly IFunctionDeclaration _fndecl;

        #region FindNamedArgumentVisitor
        /// <summary>
        /// targetFn is required; a null value throws at construction rather than later during the
        /// visit.
        /// </summary>
        public FindNamedArgumentVisitor(IFunctionDeclaration targetFn, VariableName name, ITypeProvider types) : base(types, null)
        {
            _fndecl = targetFn ?? throw new System.ArgumentNullException(nameof(targetFn));
            _name = name;
        }
        #endregion

        #region IsMatch
        /// <summary>
        /// Process the function call and matches the actual element to the current function declaration.
        /// </summary>
        /// <param name="call">The function call to test for.</param>
        /// <param name="fndecl">The function declaration to search for.</param>
        private TypeNameMatch IsMatch(FunctionCall call, IFunctionDeclaration fndecl)
        {
            var directfcncall = call as DirectFcnCall;
            var directstmtcall = call as DirectStMtdCall;
            TypeNameMatch match = TypeNameMatch.False;

            switch (fndecl)
            {
                case FunctionDecl x:
                    {
                        // local function call
                        if (directfcncall != null && directfcncall.IsMemberOf == null)
                        {
                            // test the qualified name first
                            if (x.GetQualifiedName().Equals(directfcncall.FullName.Name.QualifiedName))
                            {
                                return TypeNameMatch.Safe;
                            }
                            // test the fallback qualified name
                            if (directfcncall.FullName.FallbackName != null && x.GetQualifiedName().Equals(directfcncall.FullName.FallbackName.Value))
                            {
                                return TypeNameMatch.Safe;
                            }
                        }
                        break;
                    }
                case MethodDecl method:
                    {
                        // direct method call
                        // $this->foo->method();
                        if (directfcncall?.IsMemberOf != null && method.Name.Name.Equals(directfcncall.FullName.OriginalName.Name))
                        {
                            // The method name already matched, so only the receiver's type decides
                            // whether this call hits the declaration.
                            match = TypeNameMatches(method.ContainingType.QualifiedName, ToFullName(directfcncall.IsMemberOf));
                            break;
                        }

                        // static method call
                        // Baze::staticFoo();
                        // parent::call();
                        if (directstmtcall != null && method.Name.Name.Equals(directstmtcall.MethodName.Name))
                        {
                            // Only the types are compared, the method name was compared just
                            // above; covers parent:: and self:: as well as named classes.
                            match = TypeNameMatches(method.ContainingType.QualifiedName, ToFullName(directstmtcall.TargetType));
                            break;
                        }

                        break;
                    }
                default:
                    break;
            }

            return match;
        }

        #endregion
    }
}
