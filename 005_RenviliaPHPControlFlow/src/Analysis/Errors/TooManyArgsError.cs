/*
 * Reports a call that passes more arguments than the function declares, with a span for the
 * surplus arguments.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using static Renvilia.PHP.Text.TextUtils;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public class TooManyArgsError : CommonError
    {
        public Span RemoveSpan { get; }

        internal TooManyArgsError(Span argsSpan, Span removeSpan, QualifiedName fncName, int expectedParams, int actualParams)
            : base(argsSpan, Err.TooManyArgs, fncName.ToString(), actualParams.GetNumeral(), expectedParams.GetNumeral())
        {
            // An invalid remove span falls back to the whole argument span.
            this.RemoveSpan = removeSpan.IsValid ? removeSpan : argsSpan;
        }
    }
}
