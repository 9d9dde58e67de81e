using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// Represents a class type declaration (class, interface or trait).
    /// </summary>
    public abstract partial class TypeDecl : Statement
    {
        /// <summary>
        /// Type members (methods, constant fields and properties) declarations.
        /// Can contain traits usages resolved in semantic analysis.
        /// </summary>
        public IList<TypeMemberDecl> Members => _members;
    }
}
