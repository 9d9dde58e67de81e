/*
 * Rebuilds a PHPDoc type-hint string from a type that TypeNameParser parses. The class acts as the
 * factory the parser calls for each type node, and every element, argument or operand it receives
 * is a string the factory has already built. The two static Reduce entry points pack the caller's
 * delegate, its extra object and two flags into a TArgument. They pass that TArgument, together
 * with one shared instance, to the parser and return the result, or an empty string when the
 * parser yields null. The class holds no mutable state, so every per-call option travels in
 * TArgument.
 */
using System;
using System.Linq;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Reduce all unknown PHP types with a provided delegate and return back PHPDoc's type-name string.
    /// </summary>
    public class TypeNameReduce : ITypeNameFactory<string, TypeNameReduce.TArgument>
    {
        /// <summary>
        /// Caller provided arguments.
        /// </summary>
        public readonly struct TArgument
        {
            /// <summary>
            /// Called with the type name and obj, and its return value replaces that name in the
            /// output.
            /// </summary>
            public readonly Func<string, object, string> reduce;
            public readonly object obj;
            /// <summary>
            /// When true, both Array and StructuredArray produce plain "array" whatever the element
            /// types.
            /// </summary>
            public readonly bool consolidateArrays;
            /// <summary>
            /// When false, Type drops generic arguments, Callable returns bare "callable", and
            /// Object drops its property list.
            /// </summary>
            public readonly bool enableTypeArgs;

            public TArgument(Func<string, object, string> reduce, object obj, bool consolidateArrays, bool enableTypeArgs)
            {
                this.reduce = reduce;
                this.obj = obj;
                this.consolidateArrays = consolidateArrays;
                this.enableTypeArgs = enableTypeArgs;
            }
        }

        /// <summary>
        /// Private, so s_instance is the only instance; it keeps no state, which lets every Reduce
        /// call share it.
        /// </summary>
        TypeNameReduce() { }

        private static readonly TypeNameReduce s_instance = new TypeNameReduce();

        /// <summary>
        /// Reduce all types which are not known by PHP and delegate the action via a transformation <paramref name="reduce"/> delegate.
        /// </summary>
        /// <param name="source">PHPDoc type hint string.</param>
        /// <param name="reduce">Delegate to reduce the unknown type-name with optionally provided <paramref name="arg"/>.</param>
        /// <param name="arg">Optional parameter to get passed within <paramref name="reduce"/> delegate.</param>
        /// <param name="consolidateArrays">Whether to consolidate array types to a common type-name <code>array</code>.</param>
        /// <param name="enableTypeArgs">Whether to include generic type arguments.</param>
        /// <returns>New PHPDoc type hint string-value with all unknown types reduced.</returns>
        public static string Reduce(ReadOnlySpan<char> source, Func<string, object, string> reduce, object arg = null, bool consolidateArrays = false, bool enableTypeArgs = true)
        {
            TypeNameParser.Parse(source, s_instance, new TArgument(reduce, arg, consolidateArrays, enableTypeArgs), out var typeHint);
            // The parser can leave typeHint null, so callers always get a non-null string.
            return typeHint ?? string.Empty;
        }

        /// <inheritdoc cref="Reduce(ReadOnlySpan{char}, Func{string, object, string}, object, bool, bool)"/>
        public static string Reduce(Renvilia.PHP.Syntax.Ast.TypeRef tref, Func<string, object, string> reduce, object arg = null, bool consolidateArrays = false, bool enableTypeArgs = true)
        {
            TypeNameParser.Parse(tref, s_instance, new TArgument(reduce, arg, consolidateArrays, enableTypeArgs), out var typeHint);
            return typeHint ?? string.Empty;
        }

        #region ITypeNameFactory<string, TArgument>

        string ITypeNameFactory<string, TArgument>.Type(TArgument arg, Span span, ReadOnlySpan<char> identifier, string[] arguments)
        {
            string type = identifier.ToString();
            // Only names PHPDoc does not know are reduced, and only if they contain a namespace
            // backslash or are not reserved class names. A reserved name without a backslash is
            // kept as written.
            if (PHPDoc.IsKnownType(type) == false && (type.IndexOf('\\') >= 0 || new Name(type).IsReservedClassName == false))
            {
                type = arg.reduce(type, arg.obj);
            }

            // Arguments are appended after reduction, so the delegate sees only the base name. For
            // example, "Foo" with ["int", "string"] becomes the reduced name followed by "<int,
            // string>".
            if (arguments != null && arguments.Length != 0 && arg.enableTypeArgs)
            {
                type += "<" + string.Join(", ", arguments) + ">";
            }

            return type;
        }

        string ITypeNameFactory<string, TArgument>.Callable(TArgument arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<string>[] arguments, string returns)
        {
            string typename = "callable";

            // A null argument list yields bare "callable", while an empty list still renders
            // "callable()".
            if (arguments != null && arg.enableTypeArgs)
            {
                var builder = StringBuilderPool.Allocate();

                builder.Append(typename);

                builder.Append('(');

                for (int i = 0; i < arguments.Length; i++)
                {
                    // Each parameter renders as its type, "..." if spread, then, when named, a
                    // space, "&" if by-reference and "$name", e.g. "int... &$xs".
                    if (i != 0) builder.Append(',').Append(' ');

                    var item = arguments[i];
                    builder.Append(item.type);
                    if (item.isSpread) builder.Append("...");
                    if (item.HasName)
                    {
                        builder.Append(' ');
                        if (item.isByRef) builder.Append('&');
                        builder.Append('$');
                        builder.Append(item.name);
                    }
                }

                builder.Append(')');

                // The ": type" suffix appears only when the parser supplied a return type.
                if (returns != null)
                {
                    builder.Append(':');
                    builder.Append(' ');
                    builder.Append(returns);
                }

                // Returns the builder to the pool, so the builder must not be touched after this
                // call.
                typename = builder.GetStringAndFree();
            }

            return typename;
        }

        string ITypeNameFactory<string, TArgument>.Array(TArgument arg, Span span, string element)
        {
            // An empty or whitespace element gives no usable element type, so it becomes plain
            // "array".
            if (string.IsNullOrWhiteSpace(element) || arg.consolidateArrays) return "array";
            // Only a simple element gets the "[]" suffix: "int" becomes "int[]". "int|string"
            // becomes "array<int|string>", because "int|string[]" would read as int or string[].
            if (element.AsSpan().IndexOfAny('[', '|', '&') < 0) return element + "[]";
            return "array<" + element + ">";
        }

        string ITypeNameFactory<string, TArgument>.StructuredArray(TArgument arg, Span span, NameElementPair<string>[] items)
        {
            const string typename = "array";
            // Named items become quoted keys and unnamed items fall back to mixed when their type
            // is null, e.g. "array{ 'a': int, string }". An empty or null item list gives plain
            // "array".
            if (items != null && items.Length != 0 && !arg.consolidateArrays) return typename + "{ " + string.Join(", ", items.Select(pair => pair.HasName ? "'" + pair.name + "': " + pair.type : pair.type ?? PHPDoc.MixedTypeName)) + " }";
            return typename;
        }

        string ITypeNameFactory<string, TArgument>.Object(TArgument arg, Span span, NameElementPair<string>[] items)
        {
            const string typename = "object";
            // Object shapes depend on enableTypeArgs rather than consolidateArrays, and they print
            // names unquoted, e.g. "object{ a: int }".
            if (items != null && items.Length != 0 && arg.enableTypeArgs) return typename + "{ " + string.Join(", ", items.Select(pair => pair.name + ": " + pair.type)) + " }";
            return typename;
        }

        bool? ITypeNameFactory<string, TArgument>.EvaluateCondition(TArgument arg, ConditionOperation<string> operation)
        {
            // Returns null for every condition, leaving it unresolved.
            return default;
        }

        string ITypeNameFactory<string, TArgument>.ConditionalReturn(TArgument arg, Span span, ConditionOperation<string> operation, bool? conditionResult, string @true, string @false)
        {
            // Writes the condition out as text, using isOperand when it is non-null and otherwise
            // the literal operand, followed by "? true-type : false-type".
            return operation.identifier.ToString() + " " + operation.@operator.ToString() + " " + (operation.isOperand ?? operation.literalOperand.ToString()) + " ? " + @true + " : " + @false;
        }

        string ITypeNameFactory<string, TArgument>.Nullable(TArgument arg, Span span, string element)
        {
            // The "?" prefix only fits a single type, so "int|string" becomes "int|string|null"
            // while "int" becomes "?int".
            if (element.AsSpan().IndexOfAny('|', '&') >= 0) return element + "|null";
            return "?" + element;
        }

        string ITypeNameFactory<string, TArgument>.Negation(TArgument arg, Span span, string element)
        {
            return '!' + element;
        }

        string ITypeNameFactory<string, TArgument>.Union(TArgument arg, string left, string right)
        {
            return left + '|' + right;
        }

        string ITypeNameFactory<string, TArgument>.Intersection(TArgument arg, string left, string right)
        {
            return left + '&' + right;
        }

        string ITypeNameFactory<string, TArgument>.Enclosed(TArgument arg, Span span, string element, bool isInParentheses)
        {
            // Parentheses from the source are kept so that grouping inside unions and
            // intersections is not lost.
            if (!isInParentheses) return element;
            return '(' + element + ')';
        }

        string ITypeNameFactory<string, TArgument>.Literal(TArgument arg, Span span, ReadOnlySpan<char> value)
        {
            return value.ToString();
        }

        string ITypeNameFactory<string, TArgument>.TemplateType(TArgument arg, Span span, string type, string ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
        {
            // The full three-argument form needs type, ancestor and a template name; if any is
            // missing, only the function name is emitted.
            return (type != null && ancestor != null && !templateTypeName.IsEmpty) switch
            {
                true => TypeNameParser.TemplateTypeFunctionName + '<' + type + ", " + ancestor + ", \"" + templateTypeName.ToString() + "\">",
                false => TypeNameParser.TemplateTypeFunctionName
            };
        }

        #endregion
    }
}
