using System;

namespace Renvilia.PHP.Syntax.Ast
{
    public class FormalParam : LangElement
    {
        public virtual VariableNameRef Name => throw new NotSupportedException();
        /// <summary>
        /// Virtual with a false default; a derived parameter may report true.
        /// </summary>
        public virtual bool IsConstructorProperty => false;
    }
    public partial struct Signature
    {
        public FormalParam[] FormalParams => formalParams;
    }
}
