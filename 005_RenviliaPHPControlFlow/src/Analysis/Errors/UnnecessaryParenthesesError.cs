/*
 * Reports needless parentheses. The error span points at the spot to mark, and EntireSpan covers
 * the whole parenthesised expression.
 */
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Signals there are unnecessary parenthesis around an expression.
    /// </summary>
    public class UnnecessaryParenthesesError : CommonError
    {
        public Span EntireSpan { get; }

        public UnnecessaryParenthesesError(Span span, Span entireSpan)
            : base(span, Err.UnnecessaryParentheses)
        {
            this.EntireSpan = entireSpan;
        }

        public override CommonError WithSpan(Span span)
        {
            if (span != Span)
            {
                // Only the reported span moves, and EntireSpan stays the same.
                return new UnnecessaryParenthesesError(span, EntireSpan);
            }

            return this;
        }
    }
}
