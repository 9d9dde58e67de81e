using System;
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    #region Attributes

    /// <summary>An attribute group <c>#[A, B(args)]</c>.</summary>
    public interface IAttributeGroup : ILangElement
    {
        IAttributeElement[] Attributes { get; }
    }

    /// <summary>An attribute <c>A(args)</c>.</summary>
    public interface IAttributeElement : ILangElement
    {
        /// <summary>The attribute class.</summary>
        TypeRef ClassRef { get; }

        /// <summary>The arguments.</summary>
        CallSignature CallSignature { get; }
    }

    /// <summary>An attribute group <c>#[A, B(args)]</c>.</summary>
    public sealed class AttributeGroup : LangElement, IAttributeGroup
    {
        public IAttributeElement[] Attributes { get; }

        public AttributeGroup(Span span, IList<IAttributeElement> attributes)
            : base(span)
        {
            Attributes = new List<IAttributeElement>(attributes).ToArray();
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitAttributeGroup(this);
    }

    /// <summary>An attribute <c>A(args)</c>.</summary>
    public sealed class AttributeElement : LangElement, IAttributeElement
    {
        public TypeRef ClassRef { get; }

        public CallSignature CallSignature { get; }

        public AttributeElement(Span span, TypeRef classRef, CallSignature callSignature)
            : base(span)
        {
            ClassRef = classRef;
            CallSignature = callSignature;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitAttribute(this);
    }

    /// <summary>
    /// Data kept in node properties: attributes, enum backing types.
    /// </summary>
    public static class AstExtensions
    {
        sealed class EnumBackingTypeKey { }

        /// <summary>The attribute groups of a declaration, empty when there are none.</summary>
        public static IReadOnlyList<IAttributeGroup> GetAttributes(this IAstNode node)
            => node.Properties.GetProperty(typeof(IAttributeGroup[])) is IAttributeGroup[] attrs ? attrs : EmptyArray<IAttributeGroup>.Instance;

        /// <summary>Sets the attribute groups of a declaration.</summary>
        public static void SetAttributes(this IAstNode node, IReadOnlyList<IAttributeGroup> attributes)
        {
            if (attributes != null && attributes.Count != 0)
            {
                var arr = new IAttributeGroup[attributes.Count];
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = attributes[i];
                    if (node is ILangElement element)
                    {
                        arr[i].ContainingElement = element;
                    }
                }

                node.Properties.SetProperty(typeof(IAttributeGroup[]), arr);
            }
            else
            {
                node.Properties.RemoveProperty(typeof(IAttributeGroup[]));
            }
        }

        /// <summary>The backing type of an enum (<c>enum E: string</c>), or <c>null</c>.</summary>
        public static TypeRef GetEnumBackingType(this TypeDecl type) => type?.Properties.GetProperty(typeof(EnumBackingTypeKey)) as TypeRef;

        /// <summary>Sets the backing type of an enum.</summary>
        internal static void SetEnumBackingType(this TypeDecl type, TypeRef backingType)
        {
            if (backingType != null)
            {
                type.Properties.SetProperty(typeof(EnumBackingTypeKey), backingType);
                backingType.ContainingElement = type;
            }
        }
    }

    #endregion

    #region Types

    public abstract partial class TypeDecl
    {
        readonly IList<TypeMemberDecl> _members;

        protected TypeDecl(Span span, Span headingSpan, bool isConditional, PhpMemberAttributes memberAttributes, INamedTypeRef baseClass, INamedTypeRef[] implementsList, IList<TypeMemberDecl> members, Span bodySpan)
            : base(span)
        {
            HeadingSpan = headingSpan;
            IsConditional = isConditional;
            MemberAttributes = memberAttributes;
            BaseClass = baseClass;
            ImplementsList = implementsList ?? EmptyArray<INamedTypeRef>.Instance;
            _members = members ?? new List<TypeMemberDecl>();
            BodySpan = bodySpan;
        }

        /// <summary>Name of the type.</summary>
        public abstract NameRef Name { get; }

        /// <summary>Position of the name.</summary>
        public Span NameSpan => Name.Span;

        /// <summary>Full name of the type.</summary>
        public abstract QualifiedName QualifiedName { get; }

        /// <summary>Modifiers and the kind (<c>interface</c>, <c>trait</c>, <c>enum</c>).</summary>
        public PhpMemberAttributes MemberAttributes { get; }

        /// <summary>Whether declared inside a function or a conditional statement.</summary>
        public bool IsConditional { get; }

        /// <summary>The <c>extends</c> class, or <c>null</c>.</summary>
        public INamedTypeRef BaseClass { get; }

        /// <summary>Implemented interfaces (extended ones for an interface).</summary>
        public INamedTypeRef[] ImplementsList { get; }

        /// <summary>From the first modifier to the end of the implements list.</summary>
        public Span HeadingSpan { get; }

        /// <summary>Position of the body including braces.</summary>
        public Span BodySpan { get; }

        /// <summary>The enclosing namespace, or <c>null</c>.</summary>
        public NamespaceDecl ContainingNamespace { get; internal set; }

        /// <summary>PHPDoc block of the declaration.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();
    }

    /// <summary>
    /// A class, interface, trait or enum with a name.
    /// </summary>
    public sealed class NamedTypeDecl : TypeDecl
    {
        readonly NameRef _name;

        public override NameRef Name => _name;

        /// <summary>The name in the containing namespace.</summary>
        public override QualifiedName QualifiedName => ContainingNamespace.MakeQualifiedName(_name.Name);

        public NamedTypeDecl(Span span, Span headingSpan, bool isConditional, PhpMemberAttributes memberAttributes, NameRef name, INamedTypeRef baseClass, INamedTypeRef[] implementsList, IList<TypeMemberDecl> members, Span bodySpan)
            : base(span, headingSpan, isConditional, memberAttributes, baseClass, implementsList, members, bodySpan)
        {
            _name = name;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitNamedTypeDecl(this);
    }

    /// <summary>
    /// The class of <c>new class { }</c>.
    /// </summary>
    public sealed class AnonymousTypeDecl : TypeDecl
    {
        readonly QualifiedName _qualifiedName;

        /// <summary>A generated name, unique in the file: <c>class@anonymous</c> with the position.</summary>
        public override NameRef Name => new NameRef(new Span(HeadingSpan.Start, 0), _qualifiedName.Name);

        public override QualifiedName QualifiedName => _qualifiedName;

        public AnonymousTypeDecl(Span span, Span headingSpan, bool isConditional, PhpMemberAttributes memberAttributes, INamedTypeRef baseClass, INamedTypeRef[] implementsList, IList<TypeMemberDecl> members, Span bodySpan)
            : base(span, headingSpan, isConditional, memberAttributes, baseClass, implementsList, members, bodySpan)
        {
            _qualifiedName = new QualifiedName(new Name("class@anonymous#" + span.Start));
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitAnonymousTypeDecl(this);
    }

    /// <summary>
    /// Base of members of types.
    /// </summary>
    public abstract class TypeMemberDecl : LangElement
    {
        protected TypeMemberDecl(Span span, PhpMemberAttributes modifiers)
            : base(span)
        {
            Modifiers = modifiers;
        }

        /// <summary>Modifiers of the member.</summary>
        public PhpMemberAttributes Modifiers { get; }

        /// <summary>The containing type.</summary>
        public TypeDecl ContainingType => ContainingElement as TypeDecl;

        /// <summary>PHPDoc block of the member.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();
    }

    #endregion

    #region Routines

    /// <summary>
    /// Parameters of a routine.
    /// </summary>
    public partial struct Signature
    {
        readonly FormalParam[] formalParams;

        /// <summary>Whether the result is returned by reference.</summary>
        public bool AliasReturn { get; }

        /// <summary>Position of the parameter list including parentheses.</summary>
        public Span Span { get; }

        public Signature(bool byReference, IList<FormalParam> formalParams, Span span)
        {
            AliasReturn = byReference;
            this.formalParams = formalParams == null ? EmptyArray<FormalParam>.Instance : formalParams is FormalParam[] arr ? arr : new List<FormalParam>(formalParams).ToArray();
            Span = span;
        }
    }

    public partial class FormalParam
    {
        /// <summary>Parameter flags.</summary>
        [System.Flags]
        public enum Flags
        {
            None = 0,
            Default = 0,
            /// <summary><c>&amp;$x</c>.</summary>
            IsReference = 1,
            /// <summary><c>...$x</c>.</summary>
            IsVariadic = 2,
            /// <summary>A promoted constructor parameter (with a visibility or <c>readonly</c>).</summary>
            IsConstructorProperty = 4,
        }

        readonly VariableNameRef _name;

        public FormalParam(Span span, VariableName name)
            : this(span, new VariableNameRef(Span.Invalid, name), null, Flags.Default, null, PhpMemberAttributes.None)
        {
        }

        public FormalParam(Span span, string name, Span nameSpan, TypeRef typeOpt, Flags flags, Expression initValue)
            : this(span, new VariableNameRef(nameSpan, name), typeOpt, flags, initValue, PhpMemberAttributes.None)
        {
        }

        public FormalParam(Span span, VariableNameRef name, TypeRef typeOpt, Flags flags, Expression initValue, PhpMemberAttributes constructorPropertyFlags)
            : base(span)
        {
            _name = name;
            TypeHint = typeOpt;
            _flags = flags;
            InitValue = initValue;
            ConstructorPropertyFlags = constructorPropertyFlags;
        }

        /// <summary>Position of the name.</summary>
        public Span NameSpan => _name.Span;

        /// <summary>Type hint, or <c>null</c>.</summary>
        public TypeRef TypeHint { get; }

        /// <summary>Default value, or <c>null</c>.</summary>
        public Expression InitValue { get; }

        readonly Flags _flags;

        /// <summary>Whether passed by reference.</summary>
        public bool PassedByRef => (_flags & Flags.IsReference) != 0;

        /// <summary>Whether variadic.</summary>
        public bool IsVariadic => (_flags & Flags.IsVariadic) != 0;

        /// <summary>Visibility and <c>readonly</c> of a promoted constructor parameter, else <see cref="PhpMemberAttributes.None"/>.</summary>
        public PhpMemberAttributes ConstructorPropertyFlags { get; }

        /// <summary>Hooks of a promoted constructor parameter.</summary>
        public IList<PropertyHookDecl> PropertyHooks { get; internal set; } = EmptyArray<PropertyHookDecl>.Instance;

        /// <summary>PHPDoc block of the parameter.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitFormalParam(this);

        public static FormalParam Create(Span span, VariableNameRef name, TypeRef typeOpt, Flags flags, Expression initValue)
            => new FormalParam(span, name, typeOpt, flags, initValue, PhpMemberAttributes.None);
    }

    public sealed partial class FunctionDecl : INamedFunctionDeclaration
    {
        IBlockStatement IFunctionDeclaration.Body => Body;

        readonly NameRef _name;

        public FunctionDecl(Span span, bool isConditional, PhpMemberAttributes memberAttributes, NameRef name, Signature signature, TypeRef returnType, BlockStmt body, Span headingSpan)
            : base(span)
        {
            IsConditional = isConditional;
            MemberAttributes = memberAttributes;
            _name = name;
            Signature = signature;
            ReturnType = returnType;
            Body = body;
            HeadingSpan = headingSpan;
        }

        /// <summary>Full name of the function: the name in the containing namespace.</summary>
        public QualifiedName QualifiedName => ContainingNamespace.MakeQualifiedName(_name.Name);

        /// <summary>Position of the name.</summary>
        public Span NameSpan => _name.Span;

        public Signature Signature { get; }

        /// <summary>Parameters.</summary>
        public FormalParam[] Parameters => Signature.FormalParams;

        /// <summary>Position of the parameter list including parentheses.</summary>
        public Span ParametersSpan => Signature.Span;

        /// <summary>Return type, or <c>null</c>.</summary>
        public TypeRef ReturnType { get; }

        public BlockStmt Body { get; }

        /// <summary>From <c>function</c> to the end of the return type.</summary>
        public Span HeadingSpan { get; }

        /// <summary>Whether declared inside a function or a conditional statement.</summary>
        public bool IsConditional { get; }

        public PhpMemberAttributes MemberAttributes { get; }

        /// <summary>The enclosing namespace, or <c>null</c>.</summary>
        public NamespaceDecl ContainingNamespace { get; internal set; }

        /// <summary>PHPDoc block of the declaration.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitFunctionDecl(this);
    }

    public sealed partial class MethodDecl : INamedFunctionDeclaration
    {
        IBlockStatement IFunctionDeclaration.Body => Body;

        readonly NameRef _name;
        readonly Signature _signature;

        public MethodDecl(Span span, PhpMemberAttributes modifiers, NameRef name, Signature signature, TypeRef returnType, BlockStmt body, Span headingSpan)
            : base(span, modifiers)
        {
            _name = name;
            _signature = signature;
            ReturnType = returnType;
            Body = body;
            HeadingSpan = headingSpan;
        }

        /// <summary>Position of the name.</summary>
        public Span NameSpan => _name.Span;

        /// <summary>Parameters.</summary>
        public FormalParam[] Parameters => _signature.FormalParams;

        /// <summary>Position of the parameter list including parentheses.</summary>
        public Span ParametersSpan => _signature.Span;

        /// <summary>Return type, or <c>null</c>.</summary>
        public TypeRef ReturnType { get; }

        /// <summary>The body, <c>null</c> for an abstract or interface method.</summary>
        public BlockStmt Body { get; }

        /// <summary>From the first modifier to the end of the return type.</summary>
        public Span HeadingSpan { get; }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitMethodDecl(this);
    }

    #endregion

    #region Properties and constants

    public sealed partial class FieldDeclList
    {
        readonly FieldDecl[] _fields;

        public FieldDeclList(Span span, PhpMemberAttributes modifiers, IList<FieldDecl> fields, TypeRef type)
            : base(span, modifiers)
        {
            _fields = new List<FieldDecl>(fields).ToArray();
            Type = type;
            foreach (var f in _fields)
            {
                f.ContainingElement = this;
            }
        }

        /// <summary>Declared type, or <c>null</c>.</summary>
        public TypeRef Type { get; }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitFieldDeclList(this);
    }

    public sealed partial class FieldDecl
    {
        readonly VariableName _name;

        public FieldDecl(Span span, VariableNameRef name, Expression initializer)
            : base(span)
        {
            _name = name.Name;
            NameSpan = name.Span;
            Initializer = initializer;
        }

        /// <summary>Position of the name.</summary>
        public Span NameSpan { get; }

        /// <summary>Initial value, or <c>null</c>.</summary>
        public Expression Initializer { get; }

        /// <summary>The type declaring the field.</summary>
        public TypeDecl ContainingType => (ContainingElement as TypeMemberDecl)?.ContainingType;

        /// <summary>PHPDoc block of the field, or of the declaration list it is in.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc() ?? (ContainingElement as IAstNode).GetPHPDoc();

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitFieldDecl(this);
    }

    /// <summary>
    /// A property with hooks, <c>public int $x { get =&gt; ...; set { ... } }</c>.
    /// </summary>
    public sealed class PropertyDecl : TypeMemberDecl
    {
        public VariableNameRef Name { get; }

        /// <summary>Declared type, or <c>null</c>.</summary>
        public TypeRef Type { get; }

        /// <summary>Initial value, or <c>null</c>.</summary>
        public Expression InitialValue { get; }

        public IList<PropertyHookDecl> PropertyHooks { get; }

        public PropertyDecl(Span span, PhpMemberAttributes modifiers, VariableNameRef name, TypeRef type, Expression initialValue, IList<PropertyHookDecl> propertyHooks)
            : base(span, modifiers)
        {
            Name = name;
            Type = type;
            InitialValue = initialValue;
            PropertyHooks = propertyHooks;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitPropertyDecl(this);
    }

    /// <summary>
    /// A property hook, <c>get { }</c>, <c>set(T $value) =&gt; expr;</c>.
    /// </summary>
    public sealed class PropertyHookDecl : LangElement, IFunctionDeclaration
    {
        /// <summary><c>get</c> or <c>set</c>.</summary>
        public NameRef Name { get; }

        public PhpMemberAttributes Modifiers { get; }

        /// <summary>Whether <c>&amp;get</c>.</summary>
        public bool ByRef => Signature.AliasReturn;

        /// <summary>Parameters (of <c>set</c>).</summary>
        public Signature Signature { get; }

        /// <summary>The body: a block, an expression statement for <c>=&gt; expr;</c>, or <c>null</c> when abstract.</summary>
        public Statement Body { get; }

        /// <summary>PHPDoc block of the hook.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();

        public PropertyHookDecl(Span span, PhpMemberAttributes modifiers, NameRef name, Signature signature, Statement body)
            : base(span)
        {
            Modifiers = modifiers;
            Name = name;
            Signature = signature;
            Body = body;
        }

        /// <summary>A hook declares no return type.</summary>
        TypeRef IFunctionDeclaration.ReturnType => null;

        /// <summary>The block body; <c>null</c> for a short (<c>=&gt;</c>) hook.</summary>
        IBlockStatement IFunctionDeclaration.Body => Body as IBlockStatement;

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitPropertyHookDecl(this);
    }

    /// <summary>Base of constant declarations.</summary>
    public abstract class ConstantDecl : LangElement
    {
        protected ConstantDecl(Span span, VariableNameRef name, Expression initializer)
            : base(span)
        {
            Name = name;
            Initializer = initializer;
        }

        public VariableNameRef Name { get; }

        /// <summary>Position of the name.</summary>
        public Span NameSpan => Name.Span;

        public Expression Initializer { get; }

        /// <summary>PHPDoc block of the constant, or of the declaration list it is in.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc() ?? (ContainingElement as IAstNode).GetPHPDoc();
    }

    /// <summary>A class constant.</summary>
    public sealed class ClassConstantDecl : ConstantDecl
    {
        /// <summary>The type declaring the constant.</summary>
        public TypeDecl ContainingType => (ContainingElement as TypeMemberDecl)?.ContainingType;

        public ClassConstantDecl(Span span, VariableNameRef name, Expression initializer)
            : base(span, name, initializer)
        {
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitClassConstantDecl(this);
    }

    /// <summary><c>const A = 1, B = 2;</c> in a type.</summary>
    public sealed class ConstDeclList : TypeMemberDecl
    {
        public List<ClassConstantDecl> Constants { get; }

        /// <summary>Declared type (PHP 8.3), or <c>null</c>.</summary>
        public TypeRef Type { get; }

        public ConstDeclList(Span span, PhpMemberAttributes modifiers, List<ClassConstantDecl> constants, TypeRef type)
            : base(span, modifiers)
        {
            Constants = constants;
            Type = type;
            foreach (var c in constants)
            {
                c.ContainingElement = this;
            }
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitConstDeclList(this);
    }

    /// <summary>A global constant.</summary>
    public sealed class GlobalConstantDecl : ConstantDecl
    {
        public GlobalConstantDecl(Span span, bool isConditional, VariableNameRef name, Expression initializer)
            : base(span, name, initializer)
        {
            IsConditional = isConditional;
        }

        /// <summary>Full name of the constant: the name in the containing namespace.</summary>
        public QualifiedName QualifiedName => ContainingNamespace.MakeQualifiedName(new Name(Name.Name.Value));

        public bool IsConditional { get; }

        /// <summary>The enclosing namespace, or <c>null</c>.</summary>
        public NamespaceDecl ContainingNamespace { get; internal set; }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGlobalConstantDecl(this);
    }

    /// <summary><c>const A = 1, B = 2;</c> outside types.</summary>
    public sealed class GlobalConstDeclList : Statement
    {
        public List<GlobalConstantDecl> Constants { get; }

        /// <summary>PHPDoc block of the declaration.</summary>
        public IDocBlock PHPDoc => this.GetPHPDoc();

        public GlobalConstDeclList(Span span, List<GlobalConstantDecl> constants)
            : base(span)
        {
            Constants = constants;
            foreach (var c in constants)
            {
                c.ContainingElement = this;
            }
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitGlobalConstDeclList(this);
    }

    /// <summary><c>case A = value;</c> in an enum.</summary>
    public sealed class EnumCaseDecl : TypeMemberDecl
    {
        public VariableNameRef Name { get; }

        /// <summary>Position of the name.</summary>
        public Span NameSpan => Name.Span;

        /// <summary>The value of a backed case, or <c>null</c>.</summary>
        public Expression Expression { get; }

        public EnumCaseDecl(Span span, VariableNameRef name, Expression expression)
            : base(span, PhpMemberAttributes.Public | PhpMemberAttributes.Static)
        {
            Name = name;
            Expression = expression;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitEnumCaseDecl(this);
    }

    #endregion

    #region Traits

    /// <summary>
    /// <c>use A, B { adaptations }</c> in a type.
    /// </summary>
    public sealed class TraitsUse : TypeMemberDecl
    {
        /// <summary>An adaptation of a trait member.</summary>
        public abstract class TraitAdaptation : LangElement
        {
            protected TraitAdaptation(Span span, Tuple<TypeRef, NameRef> traitMemberName)
                : base(span)
            {
                TraitMemberName = traitMemberName;
            }

            /// <summary>The trait (or <c>null</c>) and the member name.</summary>
            public Tuple<TypeRef, NameRef> TraitMemberName { get; }
        }

        /// <summary><c>A::foo insteadof B, C;</c></summary>
        public sealed class TraitAdaptationPrecedence : TraitAdaptation
        {
            public TypeRef[] IgnoredTypes { get; }

            public TraitAdaptationPrecedence(Span span, Tuple<TypeRef, NameRef> traitMemberName, IList<TypeRef> ignoredTypes)
                : base(span, traitMemberName)
            {
                IgnoredTypes = new List<TypeRef>(ignoredTypes).ToArray();
            }

            public override void VisitMe(TreeVisitor visitor) => visitor.VisitTraitAdaptationPrecedence(this);
        }

        /// <summary><c>A::foo as protected bar;</c></summary>
        public sealed class TraitAdaptationAlias : TraitAdaptation
        {
            /// <summary>The new name, or no value.</summary>
            public NameRef NewName { get; }

            /// <summary>The new visibility, or <c>null</c>.</summary>
            public PhpMemberAttributes? NewModifier { get; }

            public TraitAdaptationAlias(Span span, Tuple<TypeRef, NameRef> traitMemberName, NameRef newName, PhpMemberAttributes? newModifier)
                : base(span, traitMemberName)
            {
                NewName = newName;
                NewModifier = newModifier;
            }

            public override void VisitMe(TreeVisitor visitor) => visitor.VisitTraitAdaptationAlias(this);
        }

        /// <summary>The used traits.</summary>
        public TypeRef[] TraitsList { get; }

        /// <summary>The adaptations, or <c>null</c> when there is no block.</summary>
        public TraitAdaptationBlock TraitAdaptationBlock { get; }

        public TraitsUse(Span span, IList<TypeRef> traitsList, TraitAdaptationBlock adaptationBlock)
            : base(span, PhpMemberAttributes.None)
        {
            TraitsList = new List<TypeRef>(traitsList).ToArray();
            TraitAdaptationBlock = adaptationBlock;
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitTraitsUse(this);
    }

    /// <summary>The <c>{ ... }</c> block of adaptations.</summary>
    public sealed class TraitAdaptationBlock : LangElement
    {
        public TraitsUse.TraitAdaptation[] Adaptations { get; }

        public TraitAdaptationBlock(Span span, IList<TraitsUse.TraitAdaptation> adaptations)
            : base(span)
        {
            Adaptations = new List<TraitsUse.TraitAdaptation>(adaptations).ToArray();
        }

        public override void VisitMe(TreeVisitor visitor) => visitor.VisitTraitAdaptationBlock(this);
    }


    #endregion
}
