using System;

namespace Renvilia.PHP.Syntax.Ast
{
    public sealed partial class MethodDecl : TypeMemberDecl, ILangElement
    {
        /// <summary>
        /// Name of the method as written, and its parameters.
        /// </summary>
        public Renvilia.PHP.Syntax.Ast.NameRef Name => _name;
        public Renvilia.PHP.Syntax.Ast.Signature Signature => _signature;
    }
}
