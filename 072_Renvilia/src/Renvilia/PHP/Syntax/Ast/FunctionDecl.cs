using System;

namespace Renvilia.PHP.Syntax.Ast
{
    public sealed class FunctionDecl : Statement, ILangElement
    {
        /// <summary>
        /// Reading Name always throws NotSupportedException; callers must not rely on it.
        /// </summary>
        public Renvilia.PHP.Syntax.Ast.NameRef Name => throw new NotSupportedException();
    }
}
