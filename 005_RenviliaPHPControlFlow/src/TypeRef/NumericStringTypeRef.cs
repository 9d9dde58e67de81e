/*
 * Models the PHPDoc numeric-string type as a direct string type reference.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    internal sealed class NumericStringTypeRef : StringTypeRef
    {
        public override string SpecialName => "numeric-string";

        public override NodeKind NodeKind => NodeKind.DirectTypeRef;

        public NumericStringTypeRef() : base(TypeRefMask.AnyType) { }

        /// <summary>
        /// The requested type argument is ignored. Equality requires the same concrete class, so a
        /// plain StringTypeRef never equals this one.
        /// </summary>
        protected override StringTypeRef Create(TypeRefMask typeArgument) => new NumericStringTypeRef();

        public override bool Equals(ITypeRef other) => (other is NumericStringTypeRef other2) && other2.TypeArgument == TypeArgument;
    }
}
