using System;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Builds the result of parsing a PHPDoc type name, e.g. <c>array&lt;int, ?Foo&gt;|null</c>.
    /// The parser calls one method per construct it reads, passing the elements built for the
    /// inner constructs, so the same parser can produce syntax nodes, type masks, text or spans.
    /// </summary>
    /// <typeparam name="TElement">What is built for a type.</typeparam>
    /// <typeparam name="TArgument">Data of the caller passed to every call.</typeparam>
    public interface ITypeNameFactory<TElement, TArgument>
    {
        /// <summary>
        /// A named type, e.g. <c>Foo</c> or <c>Foo&lt;int&gt;</c>; <paramref name="typeArgs"/> is <c>null</c> without <c>&lt;&gt;</c>.
        /// </summary>
        TElement Type(TArgument arg, Span span, ReadOnlySpan<char> identifier, TElement[] typeArgs);

        /// <summary>
        /// <c>callable(int $a, string ...$b): bool</c>; <paramref name="arguments"/> is <c>null</c> without parentheses.
        /// </summary>
        TElement Callable(TArgument arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<TElement>[] arguments, TElement returns);

        /// <summary>
        /// <c>T[]</c> or <c>array&lt;T&gt;</c>; a default <paramref name="element"/> for a plain <c>array</c>.
        /// </summary>
        TElement Array(TArgument arg, Span span, TElement element);

        /// <summary>
        /// Array shape, <c>array{int, 'key': string}</c>.
        /// </summary>
        TElement StructuredArray(TArgument arg, Span span, NameElementPair<TElement>[] items);

        /// <summary>
        /// Object shape, <c>object{'name': string}</c>; <paramref name="items"/> is <c>null</c> for a plain <c>object</c>.
        /// </summary>
        TElement Object(TArgument arg, Span span, NameElementPair<TElement>[] items);

        /// <summary>
        /// Evaluates the condition of a conditional return type; <c>null</c> if it cannot be decided.
        /// </summary>
        bool? EvaluateCondition(TArgument arg, ConditionOperation<TElement> operation);

        /// <summary>
        /// <c>($x is T ? A : B)</c>, with the result of <see cref="EvaluateCondition"/>.
        /// </summary>
        TElement ConditionalReturn(TArgument arg, Span span, ConditionOperation<TElement> operation, bool? conditionResult, TElement @true, TElement @false);

        /// <summary>
        /// <c>?T</c>.
        /// </summary>
        TElement Nullable(TArgument arg, Span span, TElement element);

        /// <summary>
        /// <c>!T</c>.
        /// </summary>
        TElement Negation(TArgument arg, Span span, TElement element);

        /// <summary>
        /// <c>A|B</c>.
        /// </summary>
        TElement Union(TArgument arg, TElement left, TElement right);

        /// <summary>
        /// <c>A&amp;B</c>.
        /// </summary>
        TElement Intersection(TArgument arg, TElement left, TElement right);

        /// <summary>
        /// A type in parentheses, or a type followed by its type arguments.
        /// </summary>
        TElement Enclosed(TArgument arg, Span span, TElement element, bool isInParentheses);

        /// <summary>
        /// A literal type: a number, a quoted string or a constant name.
        /// </summary>
        TElement Literal(TArgument arg, Span span, ReadOnlySpan<char> value);

        /// <summary>
        /// <c>template-type&lt;Type, Ancestor, 'T'&gt;</c>: the type bound to the template type
        /// <paramref name="templateTypeName"/> of <paramref name="ancestor"/> in <paramref name="type"/>.
        /// </summary>
        TElement TemplateType(TArgument arg, Span span, TElement type, TElement ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan);
    }

    /// <summary>
    /// A named element of a callable signature or of a shape: a parameter, or an item with its key.
    /// </summary>
    public readonly struct NameElementPair<TElement>
    {
        /// <summary>
        /// Name of the parameter (without <c>$</c>) or the key of the item; <c>null</c> if there is none.
        /// </summary>
        public readonly string name;

        public readonly Span nameSpan;

        public readonly TElement type;

        /// <summary>
        /// Variadic parameter (<c>...</c>).
        /// </summary>
        public readonly bool isSpread;

        /// <summary>
        /// Parameter passed by reference (<c>&amp;</c>).
        /// </summary>
        public readonly bool isByRef;

        /// <summary>
        /// Optional parameter (<c>=</c>) or optional item (<c>key?:</c>).
        /// </summary>
        public readonly bool isOptional;

        public bool HasName => !string.IsNullOrEmpty(name);

        public NameElementPair(string name, Span nameSpan, TElement type, bool isSpread = false, bool isByRef = false, bool isOptional = false)
        {
            this.name = name;
            this.nameSpan = nameSpan;
            this.type = type;
            this.isSpread = isSpread;
            this.isByRef = isByRef;
            this.isOptional = isOptional;
        }

        /// <summary>
        /// An item without a name.
        /// </summary>
        public NameElementPair(TElement type)
            : this(null, Span.Invalid, type)
        {
        }
    }

    /// <summary>
    /// Condition of a conditional return type: <c>$x is T</c> or <c>$x == literal</c>.
    /// Its spans point into the parsed text, so it lives on the stack only.
    /// </summary>
    public readonly ref struct ConditionOperation<TElement>
    {
        /// <summary>
        /// The tested parameter, with its <c>$</c>.
        /// </summary>
        public readonly ReadOnlySpan<char> identifier;

        public readonly Span identifierSpan;

        /// <summary>
        /// <c>is</c>, or a comparison operator (<c>==</c>, <c>!=</c>, <c>&lt;</c>, ...).
        /// </summary>
        public readonly ReadOnlySpan<char> @operator;

        /// <summary>
        /// The type of an <c>is</c> condition.
        /// </summary>
        public readonly TElement isOperand;

        /// <summary>
        /// The text of the compared literal, or of the type of an <c>is</c> condition.
        /// </summary>
        public readonly ReadOnlySpan<char> literalOperand;

        /// <summary>
        /// The condition tests the type (<c>is</c>) rather than compares a value.
        /// </summary>
        public bool IsInstanceOf { get; }

        /// <summary>
        /// <c>$x is T</c>.
        /// </summary>
        public ConditionOperation(ReadOnlySpan<char> identifier, Span identifierSpan, ReadOnlySpan<char> @operator, TElement isOperand, ReadOnlySpan<char> literalOperand)
        {
            this.identifier = identifier;
            this.identifierSpan = identifierSpan;
            this.@operator = @operator;
            this.isOperand = isOperand;
            this.literalOperand = literalOperand;
            this.IsInstanceOf = true;
        }

        /// <summary>
        /// <c>$x == literal</c>.
        /// </summary>
        public ConditionOperation(ReadOnlySpan<char> identifier, Span identifierSpan, ReadOnlySpan<char> @operator, ReadOnlySpan<char> literalOperand)
        {
            this.identifier = identifier;
            this.identifierSpan = identifierSpan;
            this.@operator = @operator;
            this.isOperand = default;
            this.literalOperand = literalOperand;
            this.IsInstanceOf = false;
        }
    }
}
