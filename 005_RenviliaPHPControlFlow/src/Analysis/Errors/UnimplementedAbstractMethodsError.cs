/*
 * Reports a type that leaves abstract methods unimplemented, listing one stub per missing method.
 * Each stub's header becomes a line of the message. WithSpan keeps the type and the stubs, and
 * Accept hands the error to a visitor.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using static Renvilia.PHP.Text.TextUtils;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class UnimplementedAbstractMethodsError : CommonError
    {
        /// <summary>
        /// Type that should implment the abstract methods or combine to an interface with implemented methods.
        /// </summary>
        public ITypeNode ContainingType { get; }

        /// <summary>
        /// Stubs describing all missing abstract method signatures.
        /// </summary>
        public MethodOverrideStub[] Signatures { get; }

        /// <summary>
        /// The message joins the stubs through ToString, that is, their headers. For example, two
        /// stubs with headers "function a()" and "function b($x)" give "function a()\nfunction
        /// b($x)".
        /// </summary>
        public UnimplementedAbstractMethodsError(Span span, ITypeNode containinigtype, MethodOverrideStub[] missingsignatures)
            : base(span, Err.UnimplementedAbstracts, containinigtype.Name, "methods", string.Join("\n", missingsignatures))
        {
            ContainingType = containinigtype;
            Signatures = missingsignatures;
        }

        public override CommonError WithSpan(Span span)
        {
            if (span == Span) return this;

            return new UnimplementedAbstractMethodsError(span, ContainingType, Signatures);
        }


        public override void Accept(ErrorVisitor visitor)
        {
            visitor.AcceptUnimplementedAbstractMethodsError(this);
        }

        /// <summary>
        /// Keeps the method name apart from its printable header.
        /// </summary>
        public struct MethodOverrideStub
        {
            public string FunctionHeader;
            public Name FunctionName;
            public override string ToString() => this.FunctionHeader;
        }
    }
}
