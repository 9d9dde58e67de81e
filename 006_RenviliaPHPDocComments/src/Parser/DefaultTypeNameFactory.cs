using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Base of a <see cref="ITypeNameFactory{TElement, TArgument}"/> that handles only some constructs:
    /// named types, shapes and literals give <c>default</c>, wrappers (<c>?T</c>, <c>!T</c>, parentheses)
    /// pass their element on, and unions and intersections keep the element that is not <c>default</c>.
    /// </summary>
    public abstract class DefaultTypeNameFactory<TElement, TArgument> : ITypeNameFactory<TElement, TArgument>
    {
        static bool IsDefault(TElement element) => EqualityComparer<TElement>.Default.Equals(element, default);

        public virtual TElement Type(TArgument arg, Span span, ReadOnlySpan<char> identifier, TElement[] typeArgs) => default;

        public virtual TElement Callable(TArgument arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<TElement>[] arguments, TElement returns) => default;

        public virtual TElement Array(TArgument arg, Span span, TElement element) => default;

        public virtual TElement StructuredArray(TArgument arg, Span span, NameElementPair<TElement>[] items) => default;

        public virtual TElement Object(TArgument arg, Span span, NameElementPair<TElement>[] items) => default;

        public virtual bool? EvaluateCondition(TArgument arg, ConditionOperation<TElement> operation) => null;

        /// <summary>
        /// The branch the condition decides; both branches joined by <see cref="Union"/> when it is undecided.
        /// </summary>
        public virtual TElement ConditionalReturn(TArgument arg, Span span, ConditionOperation<TElement> operation, bool? conditionResult, TElement @true, TElement @false)
        {
            if (conditionResult.HasValue)
            {
                return conditionResult.Value ? @true : @false;
            }

            return Union(arg, @true, @false);
        }

        public virtual TElement Nullable(TArgument arg, Span span, TElement element) => element;

        public virtual TElement Negation(TArgument arg, Span span, TElement element) => element;

        public virtual TElement Union(TArgument arg, TElement left, TElement right) => IsDefault(left) ? right : left;

        public virtual TElement Intersection(TArgument arg, TElement left, TElement right) => IsDefault(left) ? right : left;

        public virtual TElement Enclosed(TArgument arg, Span span, TElement element, bool isInParentheses) => element;

        public virtual TElement Literal(TArgument arg, Span span, ReadOnlySpan<char> value) => default;

        public virtual TElement TemplateType(TArgument arg, Span span, TElement type, TElement ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan) => default;
    }
}
