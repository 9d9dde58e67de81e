/*
 * Holds the tokenizer's state: the current token, whether it sits at the start of a line, and an
 * end-of-input flag. Also provides a type-name factory that does not build type objects but
 * reduces each parsed type construct to the Span it covers. The factory ignores its int context
 * argument and returns either the construct's own span or that span merged with the spans of its
 * parts.
 */
using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Parser
{
    public struct DocTokenizerState
    {
        public DocToken CurrentToken;
        public bool IsLineBeginning;
        public bool EOF;

        /// <summary>
        /// A state built here always starts with EOF cleared, and IsLineBeginning is false unless
        /// the caller asks for it.
        /// </summary>
        public DocTokenizerState(DocTokens token, Span span, bool isLineBeginning = false)
        {
            this.CurrentToken = new DocToken(token, span);
            IsLineBeginning = isLineBeginning;
            EOF = false;
        }

        /// <summary>
        /// Uses a default token and span with IsLineBeginning set, so tokenizing begins as if at
        /// the start of a line, and EOF stays false.
        /// </summary>
        public static DocTokenizerState Initial
        {
            get
            {
                return new DocTokenizerState()
                {
                    IsLineBeginning = true
                };
            }
        }
    }

    /// <summary>
    /// Type name factory that only computes the spans covered by the parsed type name.
    /// </summary>
    internal class ConsumeTypeNameHelper : ITypeNameFactory<Span, int>
    {
        /// <summary>
        /// The private constructor makes s_Instance the only instance, and it can be shared because
        /// the helper has no fields.
        /// </summary>
        private ConsumeTypeNameHelper() { }

        /// <summary>
        /// Static instance of the ConsumeTypeNameHelper class.
        /// </summary>
        internal static readonly ConsumeTypeNameHelper s_Instance = new ConsumeTypeNameHelper();

        /// <summary>
        /// If the element span is non-empty, the result runs from the smaller start to the larger
        /// end, so span 10..15 and element 4..9 give 4..15. If the element is empty, span is
        /// returned unchanged.
        /// </summary>
        public Span Array(int _, Span span, Span element = default)
        {
            // start from the minimum start
            // end at the maximum end
            return element.Length > 0
                ? Span.FromBounds(Math.Min(span.Start, element.Start), Math.Max(span.End, element.End))
                : span;
        }

        public Span Callable(int _, Span span, ReadOnlySpan<char> identifier, NameElementPair<Span>[] arguments, Span returns_span)
        {
            // The span grows only when a return type span was parsed; argument spans are never
            // merged in.
            if (returns_span.Length > 0)
            {
                span = Span.Combine(span, returns_span);
            }

            return span;
        }

        public Span Enclosed(int _, Span span, Span element, bool isInParentheses)
        {
            return span;
        }

        public Span Intersection(int _, Span left, Span right)
        {
            return Span.Combine(left, right);
        }

        public Span Nullable(int _, Span span, Span element)
        {
            return Span.Combine(span, element);
        }

        public Span StructuredArray(int _, Span span, NameElementPair<Span>[] items)
        {
            return span;
        }

        public Span Object(int _, Span span, NameElementPair<Span>[] items)
        {
            return span;
        }

        /// <summary>
        /// Returns null instead of a decided result, since this factory computes only spans.
        /// </summary>
        bool? ITypeNameFactory<Span, int>.EvaluateCondition(int _, ConditionOperation<Span> operation)
        {
            return default;
        }

        public Span ConditionalReturn(int _, Span span, ConditionOperation<Span> operation, bool? conditionResult, Span @true, Span @false)
        {
            return span;
        }

        public Span Type(int _, Span span, ReadOnlySpan<char> identifier, Span[] arguments = null)
        {
            return span;
        }

        public Span Union(int _, Span left, Span right)
        {
            return Span.Combine(left, right);
        }

        public Span Literal(int _, Span span, System.ReadOnlySpan<char> value)
        {
            return span;
        }

        public Span Negation(int _, Span span, Span element)
        {
            return Span.Combine(span, element);
        }

        public Span TemplateType(int _, Span span, Span type, Span ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
        {
            return span;
        }
    }
}
