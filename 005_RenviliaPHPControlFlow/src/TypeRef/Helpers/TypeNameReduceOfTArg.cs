/*
 * Turns a PHPDoc type name, given as text or as a parsed TypeRef, back into a normalized string,
 * passing each class name through a caller-supplied reduce callback. Reduce hands TypeNameParser
 * the single shared factory plus a TArgument carrying the callback, its state object and two
 * switches. The parser then calls the factory methods, which receive already-built strings for
 * their parts and join them. The factory keeps no state of its own, so one private instance serves
 * every call and all per-call options travel in TArgument.
 */
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Text;
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.DocComments.ObjectPool;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    public class TypeNameReduce<TArg> : ITypeNameFactory<string, TypeNameReduce<TArg>.TArgument>
    {
        private static readonly TypeNameReduce<TArg> s_instance = new TypeNameReduce<TArg>();

        private TypeNameReduce() { }

        public static string Reduce(ReadOnlySpan<char> typeName, Func<string, TArg, string> reduce, TArg obj = default, bool consolidateArrays = false, bool enableTypeArgs = true)
        {
            TypeNameParser.Parse<string, TArgument>(typeName, s_instance, new TArgument(reduce, obj, consolidateArrays, enableTypeArgs), out string result);

            // A parse that produces no result yields an empty string rather than null.
            return result ?? string.Empty;
        }

        public static string Reduce(Renvilia.PHP.Syntax.Ast.TypeRef typeRef, Func<string, TArg, string> reduce, TArg obj = default, bool consolidateArrays = false, bool enableTypeArgs = true)
        {
            TypeNameParser.Parse<string, TArgument>(typeRef, s_instance, new TArgument(reduce, obj, consolidateArrays, enableTypeArgs), out string result);

            return result ?? string.Empty;
        }

        /// <summary>
        /// consolidateArrays collapses array forms to plain array; enableTypeArgs controls generic
        /// arguments, callable signatures and object shapes.
        /// </summary>
        public readonly struct TArgument
        {
            public readonly Func<string, TArg, string> reduce;
            public readonly TArg obj;
            public readonly bool consolidateArrays;
            public readonly bool enableTypeArgs;

            public TArgument(Func<string, TArg, string> reduce, TArg obj, bool consolidateArrays, bool enableTypeArgs)
            {
                this.reduce = reduce;
                this.obj = obj;
                this.consolidateArrays = consolidateArrays;
                this.enableTypeArgs = enableTypeArgs;
            }
        }

        string ITypeNameFactory<string, TArgument>.Type(TArgument arg, Span span, ReadOnlySpan<char> identifier, string[] typeArgs)
        {
            var str = identifier.ToString();

            // Known PHPDoc keywords and reserved class names stay as written, but a name
            // containing a namespace separator is reduced even if it would otherwise count as
            // reserved. Type arguments are appended after reduction, so Foo with arguments int and
            // string becomes reduce(Foo)<int, string>.
            if (!PHPDoc.IsKnownType(str))
            {
                if (str.IndexOf('\\') >= 0 || !new Name(str).IsReservedClassName)
                {
                    str = arg.reduce(str, arg.obj);
                }
            }

            if (typeArgs != null && typeArgs.Length > 0 && arg.enableTypeArgs)
            {
                str += "<" + string.Join(", ", typeArgs) + ">";
            }

            return str;
        }

        string ITypeNameFactory<string, TArgument>.Callable(TArgument arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<string>[] args, string return_type)
        {
            var str = "callable";

            // Without parameters, or with type arguments disabled, the result is bare callable.
            // Otherwise each parameter is written as its type, then ... if spread, then a space, &
            // when by reference and $name if named, then = if optional. A named optional int x
            // gives callable(int $x=), followed by : and the return type when one exists.
            if (args is not null && arg.enableTypeArgs)
            {
                var b = StringBuilderPool.Allocate();
                b.Append(str);
                b.Append('(');
                for (var i = 0; i < args.Length; i++)
                {
                    if (i != 0)
                    {
                        b.Append(',');
                        b.Append(' ');
                    }

                    var pair = args[i];
                    b.Append(pair.type);

                    if (pair.isSpread) { b.Append("..."); }

                    if (pair.HasName)
                    {
                        b.Append(' ');
                        if (pair.isByRef) b.Append('&');
                        b.Append('$');
                        b.Append(pair.name);
                    }

                    if (pair.isOptional)
                    {
                        b.Append('=');
                    }
                }

                b.Append(')');

                if (return_type is not null)
                {
                    b.Append(':');
                    b.Append(' ');
                    b.Append(return_type);
                }

                str = b.GetStringAndFree();
            }

            return str;
        }

        string ITypeNameFactory<string, TArgument>.Array(TArgument arg, Span span, string item)
        {
            // A plain item gets the short suffix form, so int gives int[]. An item already
            // containing brackets, a union or an intersection uses the generic form: int|string
            // gives array<int|string> and int[] gives array<int[]>, avoiding ambiguous text such
            // as int|string[].
            if (string.IsNullOrWhiteSpace(item) || arg.consolidateArrays)
            {
                return "array";
            }

            if (item.AsSpan().IndexOfAny('[', '|', '&') < 0)
            {
                return item + $"[]";
            }

            return "array" + $"<{item}>";
        }

        string ITypeNameFactory<string, TArgument>.StructuredArray(TArgument arg, Span span, NameElementPair<string>[] pairs)
        {
            string result = "array";

            // Named entries print as 'key': type. Unnamed ones print only their type, with the
            // mixed type name substituted when it is null, e.g. array{ 'a': int, string }.
            if (pairs != null && pairs.Length > 0 && !arg.consolidateArrays)
            {
                result += "{ " + string.Join(", ", pairs.Select(pair =>
                {
                    if (!pair.HasName)
                    {
                        return pair.type ?? PHPDoc.MixedTypeName;
                    }

                    return $"'{pair.name}': {pair.type}";
                })) + " }";
            }

            return result;
        }

        string ITypeNameFactory<string, TArgument>.Object(TArgument arg, Span span, NameElementPair<string>[] propertyTypes)
        {
            var result = "object";

            // Unlike arrays, the object shape is governed by enableTypeArgs, not
            // consolidateArrays.
            if (propertyTypes != null && propertyTypes.Length > 0 && arg.enableTypeArgs)
            {
                result += "{ " + string.Join(", ", propertyTypes.Select(pair => $"{pair.name}: {pair.type}")) + " }";
            }

            return result;
        }

        /// <summary>
        /// Returning null leaves conditions unresolved, and ConditionalReturn prints the whole
        /// condition with both branches without consulting conditionResult.
        /// </summary>
        bool? ITypeNameFactory<string, TArgument>.EvaluateCondition(TArgument arg, ConditionOperation<string> conditions)
        {
            return default;
        }

        string ITypeNameFactory<string, TArgument>.ConditionalReturn(TArgument arg, Span span, ConditionOperation<string> conditions, bool? conditionResult, string ifTrue, string ifFalse)
        {
            return $"{conditions.identifier.ToString()} {conditions.@operator.ToString()} {conditions.isOperand?.ToString() ?? conditions.literalOperand.ToString()} ? {ifTrue} : {ifFalse}";
        }

        string ITypeNameFactory<string, TArgument>.Nullable(TArgument arg, Span span, string type)
        {
            // The ? shorthand applies only to a type without | or &. Foo gives ?Foo, while
            // int|string gives int|string|null, because ?int|string would read differently.
            if (type.AsSpan().IndexOfAny('|', '&') >= 0)
            {
                return type + "|null";
            }

            return "?" + type;
        }

        string ITypeNameFactory<string, TArgument>.Negation(TArgument arg, Span span, string type)
        {
            return "!" + type;
        }

        string ITypeNameFactory<string, TArgument>.Union(TArgument arg, string x, string y)
        {
            return x + "|" + y;
        }

        string ITypeNameFactory<string, TArgument>.Intersection(TArgument arg, string x, string y)
        {
            return x + "&" + y;
        }

        string ITypeNameFactory<string, TArgument>.Enclosed(TArgument arg, Span span, string type, bool enclose)
        {
            if (!enclose) return type;
            return "(" + type + ")";
        }

        string ITypeNameFactory<string, TArgument>.Literal(TArgument arg, Span span, ReadOnlySpan<char> value)
        {
            return value.ToString();
        }

        string ITypeNameFactory<string, TArgument>.TemplateType(TArgument arg, Span span, string paramName, string definingEntity, ReadOnlySpan<char> tplName, Span tplSpan)
        {
            if (paramName is not null && definingEntity is not null && !tplName.IsEmpty)
            {
                return $"template-type<{paramName}, {definingEntity}, \"{tplName.ToString()}\">";
            }

            return "template-type";
        }
    }
}
