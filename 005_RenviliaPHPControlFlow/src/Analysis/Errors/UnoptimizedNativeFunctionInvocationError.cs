/*
 * Reports a call to a native function that could be resolved better. It keeps the naming context
 * of the call site for later use.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class UnoptimizedNativeFunctionInvocationError : CommonError
    {
        public string FunctionName => (string) _paramObj;

        public NamingContext Naming { get; }

        public UnoptimizedNativeFunctionInvocationError(Span span, string funcname, NamingContext naming) : base(span, Err.UnoptimizedNativeFunctionInvocation, funcname)
        {
            this.Naming = naming;
        }

        public override CommonError WithSpan(Span span)
        {
            // Builds a new instance even when the span is unchanged.
            return new UnoptimizedNativeFunctionInvocationError(span, FunctionName, Naming);
        }
    }
}
