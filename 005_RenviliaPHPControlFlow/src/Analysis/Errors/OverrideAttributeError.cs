/*
 * Reports a problem with an override attribute on a function. The ErrorInfo is passed in, so one
 * class serves several error kinds. The function name is read back from the message argument.
 */
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class OverrideAttributeError : CommonError
    {
        public string FunctionName => (string) _paramObj;

        public OverrideAttributeError(Span span, ErrorInfo err, string funcname) : base(span, err, funcname)
        {
        }

        public OverrideAttributeError(ErrorInfo err, IAttributeElement overrideAttr, string funcname) : this(overrideAttr.Span, err, funcname)
        {
        }

        public override CommonError WithSpan(Span span)
        {
            // Always builds a new instance, even when the span is unchanged.
            return new OverrideAttributeError(span, ErrorInfo, FunctionName);
        }
    }
}
