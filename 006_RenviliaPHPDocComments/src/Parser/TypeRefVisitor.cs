/*
 * Walks an existing TypeRef tree and rebuilds it through an ITypeNameFactory, so a factory's
 * result type can be produced from parsed syntax. Each visit method pushes exactly one result onto
 * _result, and Visit dispatches then pops it; this lets visits of child nodes return their values
 * while the parent's work is pending. Names are re-rendered as text and fed back through the
 * factory's Type method, and unions and intersections are folded pairwise from left to right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Resolves doc type element from a syntactic syntax tree element.
    /// </summary>
    internal class TypeRefVisitor<TElement, TArgument> : TreeVisitor
    {
        private readonly ITypeNameFactory<TElement, TArgument> _factory;
        private readonly TArgument _factoryArgument;

        /// <summary>
        /// Holds results of nodes being visited; each override must push exactly one value for
        /// Visit to pop.
        /// </summary>
        private readonly Stack<TElement> _result = new Stack<TElement>();

        public TypeRefVisitor(ITypeNameFactory<TElement, TArgument> factory, TArgument factoryArgument)
        {
            _factory = factory;
            _factoryArgument = factoryArgument;
        }

        /// <summary>
        /// Returns false only for a null tree; otherwise true with whatever the factory produced,
        /// which may itself be null.
        /// </summary>
        public static bool Parse(TypeRef tref, ITypeNameFactory<TElement, TArgument> factory, TArgument factoryArgument, out TElement element)
        {
            element = default;

            if (tref == null)
            {
                return false;
            }

            element = new TypeRefVisitor<TElement, TArgument>(factory, factoryArgument).Visit(tref);

            return true;
        }

        /// <summary>
        /// A null node returns default and pushes nothing, so the stack stays balanced.
        /// </summary>
        public TElement Visit(TypeRef tref)
        {
            if (tref == null)
            {
                return default;
            }

            this.VisitElement(tref);

            return _result.Pop();
        }

        #region TreeVisitor

        public override void VisitTranslatedTypeRef(TranslatedTypeRef x)
        {
            // Reserved and indirect originals are visited in place of the translated name.
            if (x.OriginalType is ReservedTypeRef || x.OriginalType is IndirectTypeRef)
            {
                // Reserved|Indirect types cannot be used in doc comments
                base.VisitElement(x.OriginalType);
                return;
            }

            var name = x.ClassName;
            // The leading backslash makes the translated name fully qualified when the factory
            // parses it.
            var str = $@"{'\\'}{name}";

            _result.Push(_factory.Type(_factoryArgument, x.Span, str.AsSpan(), null));
        }

        public override void VisitReservedTypeRef(ReservedTypeRef x)
        {
            // The reserved type's name text is resolved back through the factory.
            _result.Push(_factory.Type(_factoryArgument, x.Span, x.QualifiedName.GetValueOrDefault().Name.Value.AsSpan(), null));
        }

        public override void VisitPrimitiveTypeRef(PrimitiveTypeRef x)
        {
            // The enum member name, such as "int", is passed back as an identifier.
            _result.Push(_factory.Type(_factoryArgument, x.Span, x.PrimitiveTypeName.ToString().AsSpan(), null));
        }

        public override void VisitNullableTypeRef(NullableTypeRef x)
        {
            _result.Push(_factory.Nullable(_factoryArgument, x.Span, this.Visit(x.TargetType)));
        }

        public override void VisitMultipleTypeRef(MultipleTypeRef x)
        {
            // Folds left to right, e.g. items a, b, c give Union(Union(a, b), c); an empty list
            // pushes default.
            var union = default(TElement);

            for (int i = 0; i < x.MultipleTypes.Count; i++)
            {
                var item = this.Visit(x.MultipleTypes[i]);
                union = (i == 0)
                    ? item // first
                    : _factory.Union(_factoryArgument, union, item);
            }

            _result.Push(union);
        }

        public override void VisitIntersectionTypeRef(IntersectionTypeRef x)
        {
            var intersection = default(TElement);

            for (int i = 0; i < x.MultipleTypes.Count; i++)
            {
                var item = this.Visit(x.MultipleTypes[i]);
                intersection = (i == 0)
                    ? item // first
                    : _factory.Intersection(_factoryArgument, intersection, item);
            }

            _result.Push(intersection);
        }

        public override void VisitClassTypeRef(ClassTypeRef x)
        {
            var name = x.ClassName.ToString();
            // Fully qualified names get a leading backslash so the factory keeps them out of
            // primitive lookup.
            var str = x.ClassName.IsFullyQualifiedName
                ? $@"{'\\'}{name}"
                : name;

            _result.Push(_factory.Type(_factoryArgument, x.Span, str.AsSpan(), null));
        }

        /// <summary>
        /// Only the target type is visited, so its result stands for the whole generic type.
        /// </summary>
        public override void VisitGenericTypeRef(GenericTypeRef x)
        {
            // ignoring generic type arguments
            x.TargetType.VisitMe(this);
        }

        #endregion
    }
}
