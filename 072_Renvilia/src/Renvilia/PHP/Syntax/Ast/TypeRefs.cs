using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// A type reference with a class name.
    /// </summary>
    public interface INamedTypeRef : ILangElement
    {
        /// <summary>Name of the referenced class.</summary>
        QualifiedName ClassName { get; }
    }

    /// <summary>
    /// Base of type references: type hints, class names in expressions.
    /// </summary>
    public abstract class TypeRef : LangElement
    {
        protected TypeRef(Span span)
            : base(span)
        {
        }

        /// <summary>Name of the type if it has one.</summary>
        public virtual QualifiedName? QualifiedName => null;

        /// <summary>Whether <c>null</c> is allowed.</summary>
        public virtual bool IsNullable => false;

        /// <summary>The namespace the type reference is written in, <c>null</c> in the global code.</summary>
        public NamespaceDecl ContainingNamespace
        {
            get
            {
                for (var e = ContainingElement; e != null; e = e.ContainingElement)
                {
                    if (e is NamespaceDecl ns)
                    {
                        return ns.IsAnonymous ? null : ns;
                    }
                }

                return null;
            }
        }

        public override string ToString() => QualifiedName?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// A class name, <c>Foo\Bar</c>.
    /// </summary>
    public sealed class ClassTypeRef : TypeRef, INamedTypeRef
    {
        /// <summary>The (resolved) class name.</summary>
        public QualifiedName ClassName { get; }

        public override QualifiedName? QualifiedName => ClassName;

        public ClassTypeRef(Span span, QualifiedName className)
            : base(span)
        {
            ClassName = className;
        }

        public ClassTypeRef(QualifiedName className)
            : this(Span.Invalid, className)
        {
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitClassTypeRef(this);
    }

    /// <summary>
    /// A built-in type: <c>int</c>, <c>string</c>, <c>array</c>, ...
    /// </summary>
    public sealed class PrimitiveTypeRef : TypeRef
    {
        public enum PrimitiveType
        {
            @int,
            @float,
            @string,
            @bool,
            array,
            callable,
            @void,
            iterable,
            @object,
            mixed,
            never,
            @null,
            @false,
            @true,

            // alias used by callers:
            Never = never,
        }

        /// <summary>The type.</summary>
        public PrimitiveType PrimitiveTypeName { get; }

        public override QualifiedName? QualifiedName => new QualifiedName(new Name(PrimitiveTypeName.ToString()));

        /// <summary>The type name, e.g. <c>int</c>.</summary>
        public Name SimpleName => new Name(PrimitiveTypeName.ToString());

        public override bool IsNullable => PrimitiveTypeName == PrimitiveType.@null || PrimitiveTypeName == PrimitiveType.mixed;

        public PrimitiveTypeRef(Span span, PrimitiveType type)
            : base(span)
        {
            PrimitiveTypeName = type;
        }

        /// <summary>Gets the primitive type of a name, case-insensitively.</summary>
        internal static bool TryGetPrimitiveType(string name, out PrimitiveType type)
        {
            switch (name.ToLowerInvariant())
            {
                case "int": type = PrimitiveType.@int; return true;
                case "float": type = PrimitiveType.@float; return true;
                case "string": type = PrimitiveType.@string; return true;
                case "bool": type = PrimitiveType.@bool; return true;
                case "array": type = PrimitiveType.array; return true;
                case "callable": type = PrimitiveType.callable; return true;
                case "void": type = PrimitiveType.@void; return true;
                case "iterable": type = PrimitiveType.iterable; return true;
                case "object": type = PrimitiveType.@object; return true;
                case "mixed": type = PrimitiveType.mixed; return true;
                case "never": type = PrimitiveType.never; return true;
                case "null": type = PrimitiveType.@null; return true;
                case "false": type = PrimitiveType.@false; return true;
                case "true": type = PrimitiveType.@true; return true;
                default: type = default; return false;
            }
        }

        public override string ToString() => PrimitiveTypeName.ToString();

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitPrimitiveTypeRef(this);
    }

    /// <summary>
    /// <c>self</c>, <c>parent</c> or <c>static</c>.
    /// </summary>
    public sealed class ReservedTypeRef : TypeRef
    {
        public enum ReservedType
        {
            self,
            parent,
            @static,

            // aliases used by callers:
            Self = self,
            Parent = parent,
            Static = @static,
        }

        /// <summary>The reserved type.</summary>
        public ReservedType Type { get; }

        public override QualifiedName? QualifiedName => new QualifiedName(new Name(Type.ToString()));

        public ReservedTypeRef(Span span, ReservedType type)
            : base(span)
        {
            Type = type;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitReservedTypeRef(this);
    }

    /// <summary>
    /// <c>?T</c>.
    /// </summary>
    public sealed class NullableTypeRef : TypeRef
    {
        /// <summary>The type made nullable.</summary>
        public TypeRef TargetType { get; }

        public override bool IsNullable => true;

        public override QualifiedName? QualifiedName => TargetType.QualifiedName;

        public NullableTypeRef(Span span, TypeRef targetType)
            : base(span)
        {
            TargetType = targetType;
        }

        public override string ToString() => "?" + TargetType.ToString();

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitNullableTypeRef(this);
    }

    /// <summary>
    /// Union type <c>A|B</c>.
    /// </summary>
    public class MultipleTypeRef : TypeRef
    {
        /// <summary>The types.</summary>
        public IList<TypeRef> MultipleTypes { get; }

        public override bool IsNullable => MultipleTypes.Any(t => t.IsNullable);

        public MultipleTypeRef(Span span, IList<TypeRef> multipleTypes)
            : base(span)
        {
            MultipleTypes = multipleTypes;
        }

        public override string ToString() => string.Join("|", MultipleTypes);

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitMultipleTypeRef(this);
    }

    /// <summary>
    /// Intersection type <c>A&amp;B</c>.
    /// </summary>
    public sealed class IntersectionTypeRef : MultipleTypeRef
    {
        public override bool IsNullable => false;

        public IntersectionTypeRef(Span span, IList<TypeRef> multipleTypes)
            : base(span, multipleTypes)
        {
        }

        public override string ToString() => string.Join("&", MultipleTypes);

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIntersectionTypeRef(this);
    }

    /// <summary>
    /// A class name resolved through aliases; keeps the type reference as written.
    /// </summary>
    public sealed class TranslatedTypeRef : TypeRef, INamedTypeRef
    {
        /// <summary>The resolved name.</summary>
        public QualifiedName ClassName { get; }

        /// <summary>The type reference as written.</summary>
        public TypeRef OriginalType { get; }

        public override QualifiedName? QualifiedName => ClassName;

        public TranslatedTypeRef(Span span, QualifiedName className, TypeRef originalType)
            : base(span)
        {
            ClassName = className;
            OriginalType = originalType;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitTranslatedTypeRef(this);
    }

    /// <summary>
    /// A generic type <c>T&lt;A, B&gt;</c> (from PHPDoc).
    /// </summary>
    public sealed class GenericTypeRef : TypeRef
    {
        /// <summary>The generic type.</summary>
        public TypeRef TargetType { get; }

        /// <summary>Type arguments.</summary>
        public IList<TypeRef> GenericParams { get; }

        public override QualifiedName? QualifiedName => TargetType.QualifiedName;

        public GenericTypeRef(Span span, TypeRef targetType, IList<TypeRef> genericParams)
            : base(span)
        {
            TargetType = targetType;
            GenericParams = genericParams;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGenericTypeRef(this);
    }

    /// <summary>
    /// The class of an anonymous class expression, <c>new class {...}</c>.
    /// </summary>
    public sealed class AnonymousTypeRef : TypeRef
    {
        /// <summary>The declaration.</summary>
        public AnonymousTypeDecl TypeDeclaration { get; }

        public override QualifiedName? QualifiedName => TypeDeclaration.QualifiedName;

        public AnonymousTypeRef(Span span, AnonymousTypeDecl typeDeclaration)
            : base(span)
        {
            TypeDeclaration = typeDeclaration;
            typeDeclaration.ContainingElement = this;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitAnonymousTypeRef(this);
    }

    /// <summary>
    /// A class named by an expression, <c>new $x</c>.
    /// </summary>
    public sealed class IndirectTypeRef : TypeRef
    {
        /// <summary>Expression giving the class name or the object.</summary>
        public Expression ClassNameVar { get; }

        public IndirectTypeRef(Span span, Expression classNameVar)
            : base(span)
        {
            ClassNameVar = classNameVar;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitIndirectTypeRef(this);
    }
}
