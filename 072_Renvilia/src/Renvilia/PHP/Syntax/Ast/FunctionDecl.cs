using System;

namespace Renvilia.PHP.Syntax.Ast
{
    public sealed partial class FunctionDecl : Statement, ILangElement
    {
        /// <summary>
        /// Name of the function as written.
        /// </summary>
        public Renvilia.PHP.Syntax.Ast.NameRef Name => _name;
    }
}
