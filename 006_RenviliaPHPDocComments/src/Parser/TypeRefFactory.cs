/*
 * Turns PHPDoc type text into TypeRef syntax nodes by acting as the callback factory for
 * TypeNameParser. FromString and FromToken hand the text and a TArgument (naming context plus the
 * text's start offset in the document) to the parser, which calls back into the interface methods
 * with already built child results. Every callback maps parser-local spans to document spans
 * through TArgument.Resolve. Names become primitive, reserved or class references, with alias
 * translation applied. Callables, arrays, shapes and objects collapse to primitive references,
 * while unions, intersections and conditional returns combine their children.
 */
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Creates doc type refs from syntax tree.
    /// </summary>
    internal class TypeRefFactory : ITypeNameFactory<TypeRef, TypeRefFactory.TArgument>
    {
        /// <summary>
        /// Passed unchanged to every parser callback; offset is where the parsed text begins in the
        /// document.
        /// </summary>
        public struct TArgument
        {
            public NamingContext naming;
            public int offset;

            /// <summary>
            /// Shifts a parser-local span into document coordinates, e.g. offset 100 and local span
            /// (3, 5) give Span(103, 5).
            /// </summary>
            public Span Resolve(Span localSpan) => new Span(this.offset + localSpan.Start, localSpan.Length);
        }

        /// <summary>
        /// Holds no state of its own, so one instance serves all parses; per-parse data travels in
        /// TArgument.
        /// </summary>
        private static readonly TypeRefFactory s_instance = new TypeRefFactory();

        /// <summary>
        /// Returns null when the parser rejects the text, so callers must check the result.
        /// </summary>
        public static TypeRef FromString(Span span, ReadOnlySpan<char> source, NamingContext naming)
        {
            if (TypeNameParser.Parse(source, s_instance, new TArgument { naming = naming, offset = span.Start }, out var element))
            {
                return element;
            }
            else
            {
                return null;
            }
        }

        public static TypeRef FromToken(DocParser parser, DocToken typeNameToken)
        {
            // An empty token yields null without invoking the parser at all.
            if (typeNameToken.Span.Length > 0)
            {
                return FromString(parser.GetSpan(typeNameToken), parser.GetSource(typeNameToken), parser.Naming);
            }
            else
            {
                return null;
            }
        }

        #region ITypeNameFactory

        /// <summary>
        /// Builds the reference for one name; the arguments array is not used, so any type
        /// arguments written after the name are dropped.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Type(TArgument arg, Span identifier_span, ReadOnlySpan<char> identifier, TypeRef[] arguments)
        {
            // resolve doctype from identifier
            var lastcoloncolon = identifier.LastIndexOf(':');
            // Keeps only what follows the last colon, e.g. "A::B" becomes "B".
            if (lastcoloncolon >= 0) identifier = identifier.Slice(lastcoloncolon + 1);

            var span = arg.Resolve(identifier_span);
            var qname = QualifiedName.Parse(identifier.ToString(), false);

            TypeRef tref;

            // resolve primitive types
            if (!qname.IsFullyQualifiedName && qname.IsSimpleName)
            {
                // Matching ignores case, so "INT" and "int" give the same primitive.
                if (Enum.TryParse<PrimitiveTypeRef.PrimitiveType>(qname.Name.Value, ignoreCase: true, out var prim))
                {
                    return new PrimitiveTypeRef(span, prim);
                }
                else if (Enum.TryParse<ReservedTypeRef.ReservedType>(qname.Name.Value, ignoreCase: true, out var reserved))
                {
                    return new ReservedTypeRef(span, reserved);
                }
            }

            // create generic class type reference
            tref = new ClassTypeRef(span, qname);

            // translate alias
            if (QualifiedName.TryTranslateAlias(qname, arg.naming, out var translated))
            {
                // Wraps the untranslated class reference, so both the resolved alias and the
                // written name stay reachable.
                tref = new TranslatedTypeRef(span, translated, tref);
            }

            return tref;
        }

        /// <summary>
        /// Parameter and return types of the callable signature are discarded.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Callable(TArgument arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<TypeRef>[] arguments, TypeRef returns)
        {
            return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.callable);
        }

        /// <summary>
        /// The element type is dropped; every array form becomes the plain array primitive.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Array(TArgument arg, Span span, TypeRef element)
        {
            return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.array);
        }

        TypeRef ITypeNameFactory<TypeRef, TArgument>.StructuredArray(TArgument arg, Span span, NameElementPair<TypeRef>[] items)
        {
            return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.array);
        }

        TypeRef ITypeNameFactory<TypeRef, TArgument>.Object(TArgument arg, Span span, NameElementPair<TypeRef>[] items)
        {
            return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.@object);
        }

        /// <summary>
        /// Decides no condition; ConditionalReturn below does not use the result either.
        /// </summary>
        bool? ITypeNameFactory<TypeRef, TArgument>.EvaluateCondition(TArgument arg, ConditionOperation<TypeRef> operation)
        {
            return null;
        }

        /// <summary>
        /// The span combines the two branch spans rather than using the span passed in.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.ConditionalReturn(TArgument arg, Span span, ConditionOperation<TypeRef> operation, bool? conditionResult, TypeRef @true, TypeRef @false)
        {
            // conditional return types cannot be evaluated statically,
            // union of both types
            return new MultipleTypeRef(
                Span.Combine(@true.Span, @false.Span),
                new TypeRef[] { @true, @false });
        }

        TypeRef ITypeNameFactory<TypeRef, TArgument>.Nullable(TArgument arg, Span span, TypeRef element)
        {
            return new NullableTypeRef(arg.Resolve(span), element);
        }

        /// <summary>
        /// When left is already a union its items are copied and right appended, e.g. left [a, b]
        /// with right c gives [a, b, c]; a union on the right stays nested as one item.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Union(TArgument arg, TypeRef left, TypeRef right)
        {
            TypeRef[] items;

            if (left is MultipleTypeRef xleft) // flatten union
            {
                items = ArrayUtils.Concat(xleft.MultipleTypes.ToArray(), right);
            }
            else
            {
                items = new TypeRef[2] { left, right };
            }

            return new MultipleTypeRef(Span.Combine(left.Span, right.Span), items);
        }

        /// <summary>
        /// A left MultipleTypeRef has its items spread into the new list; any other left operand is
        /// paired with right.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Intersection(TArgument arg, TypeRef left, TypeRef right)
        {
            TypeRef[] items;

            if (left is MultipleTypeRef xleft) // flatten
            {
                items = ArrayUtils.Concat(xleft.MultipleTypes.ToArray(), right);
            }
            else
            {
                items = new TypeRef[2] { left, right };
            }

            return new IntersectionTypeRef(Span.Combine(left.Span, right.Span), items);
        }

        /// <summary>
        /// Parentheses does not change type. Discard.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Enclosed(TArgument arg, Span span, TypeRef element, bool isInParentheses)
        {
            // nothing new
            return element;
        }

        /// <summary>
        /// Infers a type from literal text: a leading quote gives string, a leading digit or
        /// exactly "min" or "max" gives int, and anything else, including empty text, gives mixed.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Literal(TArgument arg, Span span, ReadOnlySpan<char> value)
        {
            // resolve the type of the value
            if (value.Length > 0)
            {
                if (value[0] == '\'' || value[0] == '"')
                {
                    return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.@string);
                }
                if (char.IsNumber(value[0]) || "min".AsSpan().Equals(value, StringComparison.Ordinal) || "max".AsSpan().Equals(value, StringComparison.Ordinal))
                {
                    return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.@int);
                }
            }

            return new PrimitiveTypeRef(arg.Resolve(span), PrimitiveTypeRef.PrimitiveType.mixed);
        }

        /// <summary>
        /// The negated type itself is returned unchanged.
        /// </summary>
        TypeRef ITypeNameFactory<TypeRef, TArgument>.Negation(TArgument arg, Span span, TypeRef element)
        {
            return element;
        }

        /// <summary>
        /// Returns null for every template type.
        /// </summary>
        public TypeRef TemplateType(TArgument arg, Span span, TypeRef type, TypeRef ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
        {
            return null;
        }

        #endregion
    }
}
