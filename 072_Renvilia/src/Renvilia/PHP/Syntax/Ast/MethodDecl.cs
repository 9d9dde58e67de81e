using System;

namespace Renvilia.PHP.Syntax.Ast
{
    public sealed class MethodDecl : TypeMemberDecl, ILangElement
    {
        /// <summary>
        /// Both Name and Signature always throw NotSupportedException when read.
        /// </summary>
        public Renvilia.PHP.Syntax.Ast.NameRef Name => throw new NotSupportedException();
        public Renvilia.PHP.Syntax.Ast.Signature Signature => throw new NotSupportedException();
    }
}
