/*
 * Reports a reference to an unknown class and keeps the type reference for later use. WithSpan
 * keeps that reference.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    using TypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;

    public class UnknownTypeError : CommonError
    {
        public TypeRef TypeRef { get; private set; }

        public UnknownTypeError(INamedTypeRef tref) : this(tref.Span, tref) { }

        /// <summary>
        /// The INamedTypeRef passed in must also be a TypeRef, or the cast throws.
        /// </summary>
        public UnknownTypeError(Span span, INamedTypeRef tref) : base(span, Err.UnknownClass, tref.ClassName.ToString())
        {
            this.TypeRef = (TypeRef) tref;
        }

        public override CommonError WithSpan(Span span)
        {
            if (span == this.Span)
            {
                return this;
            }

            // Casts back to INamedTypeRef to reuse the constructor that takes a new span.
            return new UnknownTypeError(span, (INamedTypeRef)this.TypeRef);
        }

        public override void Accept(ErrorVisitor visitor)
        {
            visitor.AcceptUnknownTypeError(this);
        }
    }
}
