/*
 * Reports an invalid PCRE pattern with the parser's message and an optional offset into the
 * pattern. WithSpan carries the Suggestion over to the moved copy.
 */
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Error singaling incorrect PCRE pattern.
    /// </summary>
    public class PCREPatternError : CommonError
    {
        public PCREPatternError(Span span, string message, int? offset)
            : base(span, Err.PCREPatternError, message)
        {
            // The base constructor has already run with the message, so a null message throws only
            // here.
            Message = message ?? throw new ArgumentNullException(nameof(message));
            Offset = offset;
        }

        public string Message { get; }

        public int? Offset { get; }

        public override CommonError WithSpan(Span span)
        {
            if (span == Span) return this;

            return new PCREPatternError(span, Message, Offset) { Suggestion = this.Suggestion };
        }
    }
}
