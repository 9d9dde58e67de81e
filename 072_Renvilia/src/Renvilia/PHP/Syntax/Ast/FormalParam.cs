using System;

namespace Renvilia.PHP.Syntax.Ast
{
    public partial class FormalParam : LangElement
    {
        public virtual VariableNameRef Name => _name;
        /// <summary>
        /// Whether the parameter is a promoted constructor property (has a visibility or <c>readonly</c>).
        /// </summary>
        public virtual bool IsConstructorProperty => (_flags & Flags.IsConstructorProperty) != 0;
    }
    public partial struct Signature
    {
        public FormalParam[] FormalParams => formalParams;
    }
}
