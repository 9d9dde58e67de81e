/*
 * Reports a parameter that is never used, and its name is rebuilt from the stored message
 * argument.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class UnusedParameterError : CommonError
    {
        public VariableName ParameterName => new VariableName((string) _paramObj);

        public UnusedParameterError(Span span, VariableName varname) : base(span, Err.UnusedVariable, varname.Value)
        {
        }

        public override CommonError WithSpan(Span span) => new UnusedParameterError(span, ParameterName);
    }
}
