/*
 * Builds the syntax tree nodes for the parser and makes each new node the ContainingElement of the
 * children it receives. INodesFactory declares one creation method per construct, generic over the
 * node and span types. BasicNodesFactory implements it for LangElement and Span, and each of its
 * public creation methods is virtual so a derived factory can check or collect nodes. The tree is
 * built bottom-up: children exist before their parent, and each method constructs the node and
 * then points the children upward with SetParent, SetParentOf or SetSignatureParents. GlobalCode,
 * the root, also writes the naming context into the SourceUnit the factory shares with its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// A type parameter of a generic declaration (PHPDoc templates); PHP code has none.
    /// </summary>
    public sealed class FormalTypeParam : LangElement
    {
        public Name Name { get; }

        public FormalTypeParam(Span span, Name name)
            : base(span)
        {
            Name = name;
        }

        /// <summary>
        /// Returns without calling any visitor method, so a walk through TreeVisitor neither
        /// reports these nodes nor descends into them.
        /// </summary>
        public override void VisitMe(TreeVisitor visitor)
        {
        }
    }

    /// <summary>
    /// Creates the nodes of the syntax tree for the parser.
    /// </summary>
    public interface INodesFactory<TNode, TSpan>
    {
        /// <summary>
        /// Root of the tree: the top-level statements and the naming context used to resolve names
        /// in them.
        /// </summary>
        TNode GlobalCode(TSpan span, Statement[] statements, NamingContext context);
        /// <summary>
        /// name is null for a namespace declared without a name.
        /// </summary>
        TNode Namespace(TSpan span, QualifiedName? name, TSpan nameSpan, TNode body, NamingContext context, bool simpleSyntax);
        TNode Function(TSpan span, bool conditional, bool aliasReturn, PhpMemberAttributes attributes, TypeRef returnType, Name name, TSpan nameSpan, FormalTypeParam[] typeParamsOpt, FormalParam[] formalParams, TSpan formalParamsSpan, TNode body);
        TNode Method(TSpan span, bool aliasReturn, PhpMemberAttributes attributes, TypeRef returnType, TSpan returnTypeSpan, string name, TSpan nameSpan, FormalTypeParam[] typeParamsOpt, IEnumerable<FormalParam> formalParams, TSpan formalParamsSpan, IEnumerable<ActualParam> baseCtorParams, TNode body);
        TNode Type(TSpan span, TSpan headingSpan, bool conditional, PhpMemberAttributes attributes, Name name, TSpan nameSpan, IEnumerable<FormalTypeParam> typeParamsOpt, INamedTypeRef baseClassOpt, INamedTypeRef[] implements, IEnumerable<TNode> members, TSpan bodySpan);
        TypeRef AnonymousTypeReference(TSpan span, TSpan headingSpan, bool conditional, PhpMemberAttributes attributes, IEnumerable<FormalTypeParam> typeParamsOpt, INamedTypeRef baseClassOpt, IEnumerable<INamedTypeRef> implements, IEnumerable<TNode> members, TSpan bodySpan);
        TNode Lambda(TSpan span, TSpan headingSpan, bool aliasReturn, TypeRef returnType, FormalParam[] formalParams, TSpan formalParamsSpan, FormalParam[] lexicalVars, TNode body);
        TNode ArrowFunc(TSpan span, TSpan headingSpan, bool aliasReturn, TypeRef returnType, FormalParam[] formalParams, TSpan formalParamsSpan, TNode expression);
        FormalParam Parameter(TSpan span, VariableNameRef name, TypeRef type, FormalParam.Flags flags, TNode initValue, PhpMemberAttributes constructorPropertyFlags = PhpMemberAttributes.None, IList<PropertyHookDecl> hooks = null);
        TNode DeclList(TSpan span, PhpMemberAttributes attributes, IReadOnlyList<TNode> decls, TypeRef type);
        TNode FieldDecl(TSpan span, VariableNameRef name, TNode initializerOpt);
        TNode PropertyDecl(TSpan span, PhpMemberAttributes attributes, VariableNameRef name, TypeRef type, TNode initializerOpt, IList<PropertyHookDecl> hooks);
        PropertyHookDecl PropertyHook(TSpan span, PhpMemberAttributes attributes, NameRef name, bool aliasReturn, FormalParam[] formalParams, TSpan formalParamsSpan, TNode body);
        TNode ClassConstDecl(TSpan span, VariableNameRef name, TNode initializer);
        TNode GlobalConstDecl(TSpan span, bool conditional, VariableNameRef name, TNode initializer);
        TNode EnumCase(TSpan span, VariableNameRef name, TNode valueOpt);
        TNode TraitUse(TSpan span, IEnumerable<TypeRef> traits, TNode adaptationsBlockOpt);
        TNode TraitAdaptationBlock(TSpan span, IEnumerable<TNode> adaptations);
        TNode TraitAdaptationPrecedence(TSpan span, Tuple<TypeRef, NameRef> name, IEnumerable<TypeRef> precedences);
        TNode TraitAdaptationAlias(TSpan span, Tuple<TypeRef, NameRef> name, NameRef identifierOpt, PhpMemberAttributes? attributeOpt);
        TNode Use(TSpan span, IEnumerable<UseBase> uses, AliasKind kind);
        TNode Attribute(TSpan span, TypeRef classref, CallSignature signature);
        TNode AttributeGroup(TSpan span, IList<TNode> attributes);
        TNode PHPDoc(TSpan span, IDocBlock block);
        TNode Declare(TSpan span, IEnumerable<TNode> decls, TNode statement);

        TNode Block(TSpan span, IEnumerable<TNode> statements);
        TNode ColonBlock(TSpan span, IEnumerable<TNode> statements, Tokens endToken);
        TNode ExpressionStmt(TSpan span, TNode expression);
        TNode EmptyStmt(TSpan span);
        TNode Echo(TSpan span, IEnumerable<TNode> parameters);
        TNode InlineHtml(TSpan span, string html);
        TNode If(TSpan span, TNode condOpt, TSpan condSpan, TNode body, TNode elseOpt);
        TNode While(TSpan span, TNode cond, TSpan condSpan, TNode body);
        TNode Do(TSpan span, TNode body, TNode cond, TSpan condSpan);
        TNode For(TSpan span, IEnumerable<TNode> init, IEnumerable<TNode> cond, IEnumerable<TNode> action, TSpan condSpan, TNode body);
        TNode Foreach(TSpan span, TNode enumeree, ForeachVar keyOpt, ForeachVar value, TNode body);
        ForeachVar ForeachVariable(TSpan span, TNode variable, bool alias);
        TNode Switch(TSpan span, TNode value, List<TNode> block);
        TNode Case(TSpan span, TNode valueOpt, TNode block);
        TNode Jump(TSpan span, JumpStmt.Types type, TNode exprOpt);
        TNode Global(TSpan span, List<TNode> variables);
        TNode Static(TSpan span, IEnumerable<TNode> staticVariables);
        TNode StaticVarDecl(TSpan span, VariableName name, TNode initializerOpt);
        TNode Unset(TSpan span, IEnumerable<TNode> variables);
        TNode TryCatch(TSpan span, TNode body, IEnumerable<TNode> catches, TNode finallyBlockOpt);
        TNode Catch(TSpan span, TypeRef typeOpt, DirectVarUse variable, TNode block);
        TNode Finally(TSpan span, TNode block);
        TNode Throw(TSpan span, TNode expression);
        TNode Goto(TSpan span, string label, TSpan labelSpan);
        TNode Label(TSpan span, string label, TSpan labelSpan);

        TNode Literal(TSpan span, object value, ReadOnlySpan<char> originalValue);
        TNode Literal(TSpan span, long value, ReadOnlySpan<char> originalValue);
        TNode Literal(TSpan span, double value, ReadOnlySpan<char> originalValue);
        TNode StringEncapsedExpression(TSpan span, TNode expression, Tokens openDelimiter);
        TNode EncapsedExpression(TSpan span, TNode expression, Tokens openDelimiter);
        TNode Concat(TSpan span, IEnumerable<TNode> expressions);
        TNode Variable(TSpan span, string name, TNode memberOfOpt, bool hasDollar = true);
        TNode Variable(TSpan span, TNode nameExpr, TNode memberOfOpt);
        TNode StaticVariable(TSpan span, TypeRef typeRef, VariableName name, TSpan nameSpan);
        TNode StaticVariable(TSpan span, TypeRef typeRef, TNode nameExpr);
        TNode ArrayItem(TSpan span, bool braces, TNode expression, TNode indexOpt);
        TNode ConstUse(TSpan span, TranslatedQualifiedName name);
        TNode ClassConstUse(TSpan span, TypeRef tref, Name name, TSpan nameSpan);
        TNode ClassConstUse(TSpan span, TypeRef tref, TNode nameExpr);
        TNode PseudoConstUse(TSpan span, PseudoConstUse.Types type);
        /// <summary>
        /// Four Call overloads: a function called by its resolved name, a call through a name
        /// expression, and a static method called by name or by expression on a type.
        /// </summary>
        TNode Call(TSpan span, TranslatedQualifiedName name, CallSignature signature, TNode memberOfOpt);
        TNode Call(TSpan span, TNode nameExpr, CallSignature signature, TNode memberOfOpt);
        TNode Call(TSpan span, Name name, TSpan nameSpan, CallSignature signature, TypeRef typeRef);
        TNode Call(TSpan span, TNode nameExpr, CallSignature signature, TypeRef typeRef);
        ActualParam ActualParameter(TSpan span, TNode expr, ActualParam.Flags flags, VariableNameRef? nameOpt = null);
        TNode New(TSpan span, TypeRef classNameRef, IEnumerable<ActualParam> argsOpt, TSpan argsSpan);
        TNode NewArray(TSpan span, IEnumerable<ArrayItem> itemsOpt, bool isShortSyntax);
        TNode List(TSpan span, IEnumerable<ArrayItem> targets, bool isShortSyntax);
        ArrayItem ArrayItemValue(TSpan span, TNode indexOpt, TNode valueExpr);
        ArrayItem ArrayItemRef(TSpan span, TNode indexOpt, TNode variable);
        ArrayItem ArrayItemSpread(TSpan span, TNode expression);
        TNode Assignment(TSpan span, TNode target, TNode value, Operations assignOp);
        TNode BinaryOperation(TSpan span, Operations operation, TNode leftExpression, TNode rightExpression);
        TNode UnaryOperation(TSpan span, Operations operation, TNode expression);
        TNode IncrementDecrement(TSpan span, TNode refexpression, bool inc, bool post);
        TNode ConditionalEx(TSpan span, TNode condExpr, TNode trueExprOpt, TNode falseExpr);
        TNode InstanceOf(TSpan span, TNode expression, TypeRef typeRef);
        TNode Isset(TSpan span, IEnumerable<TNode> variables);
        TNode Empty(TSpan span, TNode expression);
        TNode Exit(TSpan span, TNode statusOpt);
        TNode Eval(TSpan span, TNode code);
        TNode Inclusion(TSpan span, bool conditional, InclusionTypes type, TNode fileNameExpression);
        TNode Shell(TSpan span, TNode command);
        TNode Yield(TSpan span, TNode keyOpt, TNode valueOpt);
        TNode YieldFrom(TSpan span, TNode fromExpr);
        TNode Match(TSpan span, TNode value, IEnumerable<MatchArm> arms);
        MatchArm MatchArm(TSpan span, IEnumerable<TNode> conditionsOpt, TNode expression);

        /// <summary>
        /// Type references come as class names, resolved names, primitive and reserved types,
        /// nullable wrappers, unions, intersections and expression-given types.
        /// </summary>
        TypeRef TypeReference(TSpan span, QualifiedName className);
        TypeRef TranslatedTypeReference(TSpan span, QualifiedName className, TypeRef originalType);
        TypeRef PrimitiveTypeReference(TSpan span, PrimitiveTypeRef.PrimitiveType type);
        TypeRef ReservedTypeReference(TSpan span, ReservedTypeRef.ReservedType type);
        TypeRef NullableTypeReference(TSpan span, TypeRef type);
        TypeRef TypeReference(TSpan span, IEnumerable<TypeRef> types);
        TypeRef IntersectionTypeReference(TSpan span, IEnumerable<TypeRef> types);
        TypeRef TypeReference(TSpan span, TNode varName);
    }

    /// <summary>
    /// Creates the nodes as they are; derived factories check or collect them.
    /// </summary>
    public class BasicNodesFactory : INodesFactory<LangElement, Span>, IDocBlockFactory, IDocBlockFactory<Span>
    {
        /// <summary>The source unit the nodes belong to.</summary>
        public SourceUnit SourceUnit { get; }

        /// <summary>
        /// sourceUnit may be null; GlobalCode checks for that before writing the naming context
        /// into it.
        /// </summary>
        public BasicNodesFactory(SourceUnit sourceUnit)
        {
            SourceUnit = sourceUnit;
        }

        /// <summary>
        /// Null becomes the shared empty array; otherwise each element is cast to T, so an element
        /// of another type throws InvalidCastException while copying.
        /// </summary>
        static T[] ToArray<T>(IEnumerable<LangElement> elements) => elements == null ? EmptyArray<T>.Instance : elements.Cast<T>().ToArray();

        /// <summary>
        /// Same as ToArray, except that null yields a fresh empty list rather than null, so the
        /// node always gets a list it can enumerate.
        /// </summary>
        static List<T> ToList<T>(IEnumerable<LangElement> elements) => elements == null ? new List<T>() : elements.Cast<T>().ToList();

        /// <summary>
        /// Tolerates null, so optional children such as a missing else branch or initializer can be
        /// passed straight in. Returns the child it was given, not the parent.
        /// </summary>
        static T SetParent<T>(T element, ILangElement parent) where T : ILangElement
        {
            if (element != null)
            {
                element.ContainingElement = parent;
            }

            return element;
        }

        /// <summary>
        /// Builds a PHPDocBlock from the comment text and its span; a derived factory can return
        /// another IDocBlock.
        /// </summary>
        public virtual IDocBlock CreateDocBlock(Span span, string source) => new PHPDocBlock(source, span);

        /// <summary>Receives the errors found while creating nodes; <c>null</c> when they are not reported.</summary>
        protected virtual IErrorSink<Span> ErrorSink => null;

        #region declarations

        public virtual LangElement GlobalCode(Span span, Statement[] statements, NamingContext context)
        {
            // The naming context is stored on the shared unit, so whoever holds that unit can read
            // it after the root is built; a factory made without a unit skips this step.
            if (SourceUnit != null)
            {
                SourceUnit.Naming = context;
            }

            var code = new GlobalCode(span, statements, SourceUnit);
            // statements must be non-null. LangElement.ContainingSourceUnit follows
            // ContainingElement upward, so each top-level statement is given the root as its
            // parent here.
            foreach (var s in statements)
            {
                s.ContainingElement = code;
            }

            return code;
        }

        public virtual LangElement Namespace(Span span, QualifiedName? name, Span nameSpan, LangElement body, NamingContext context, bool simpleSyntax)
        {
            // With no name the reference is the default QualifiedNameRef and nameSpan is dropped;
            // the third argument records that the name is missing.
            var ns = new NamespaceDecl(span, name.HasValue ? new QualifiedNameRef(nameSpan, name.Value) : default, !name.HasValue, simpleSyntax, context);
            // body is cast to BlockStmt, so any other node kind throws InvalidCastException; a
            // null body passes both the cast and SetParent and leaves Body null.
            ns.Body = SetParent((BlockStmt)body, ns);
            return ns;
        }

        public virtual LangElement Function(Span span, bool conditional, bool aliasReturn, PhpMemberAttributes attributes, TypeRef returnType, Name name, Span nameSpan, FormalTypeParam[] typeParamsOpt, FormalParam[] formalParams, Span formalParamsSpan, LangElement body)
        {
            // The last argument is the heading span, running from the declaration's start to the
            // end of the return type, or to the end of the parameter list when there is no return
            // type. Example: span starting at 40, parameters ending at 62, return type ending at
            // 68 gives 40..68; without a return type it is 40..62.
            var fn = new FunctionDecl(span, conditional, attributes, new NameRef(nameSpan, name), new Signature(aliasReturn, formalParams, formalParamsSpan), returnType, (BlockStmt)body, Span.FromBounds(span.Start, (returnType?.Span ?? formalParamsSpan).End));
            // formalParams must be non-null here, because SetParents enumerates it directly.
            SetParents(fn, formalParams, returnType, body);
            return fn;
        }

        public virtual LangElement Method(Span span, bool aliasReturn, PhpMemberAttributes attributes, TypeRef returnType, Span returnTypeSpan, string name, Span nameSpan, FormalTypeParam[] typeParamsOpt, IEnumerable<FormalParam> formalParams, Span formalParamsSpan, IEnumerable<ActualParam> baseCtorParams, LangElement body)
        {
            // Unlike Function, a null parameter sequence is accepted and becomes the shared empty
            // array, which SetParents can then enumerate.
            var ps = formalParams?.ToArray() ?? EmptyArray<FormalParam>.Instance;
            // A return type extends the heading only when its own span is valid; otherwise the
            // heading ends with the parameter list.
            var heading = Span.FromBounds(span.Start, (returnType != null && returnType.Span.IsValid ? returnType.Span : formalParamsSpan).End);
            // The heading is kept only when both the method span and the parameter span are valid;
            // otherwise Span.Invalid is passed instead of bounds taken from an invalid span.
            var m = new MethodDecl(span, attributes, new NameRef(nameSpan, name), new Signature(aliasReturn, ps, formalParamsSpan), returnType, (BlockStmt)body, span.IsValid && formalParamsSpan.IsValid ? heading : Span.Invalid);
            SetParents(m, ps, returnType, body);
            return m;
        }

        /// <summary>
        /// Shared by functions, methods, closures, arrow functions and property hooks. returnType
        /// and body go through the null-tolerant SetParent, but formalParams is enumerated and must
        /// be an array, possibly empty.
        /// </summary>
        static void SetParents(LangElement routine, FormalParam[] formalParams, TypeRef returnType, LangElement body)
        {
            foreach (var p in formalParams)
            {
                p.ContainingElement = routine;
            }

            SetParent(returnType, routine);
            SetParent(body, routine);
        }

        public virtual LangElement Type(Span span, Span headingSpan, bool conditional, PhpMemberAttributes attributes, Name name, Span nameSpan, IEnumerable<FormalTypeParam> typeParamsOpt, INamedTypeRef baseClassOpt, INamedTypeRef[] implements, IEnumerable<LangElement> members, Span bodySpan)
        {
            // members are cast to TypeMemberDecl by ToList, and null members give an empty list;
            // implements is passed as given.
            var type = new NamedTypeDecl(span, headingSpan, conditional, attributes, new NameRef(nameSpan, name), baseClassOpt, implements, ToList<TypeMemberDecl>(members), bodySpan);
            SetTypeParents(type);
            return type;
        }

        /// <summary>
        /// Builds the anonymous class declaration and returns it wrapped in an AnonymousTypeRef
        /// with the same span, so it can stand where a type reference is expected, such as the
        /// class operand that New takes.
        /// </summary>
        public virtual TypeRef AnonymousTypeReference(Span span, Span headingSpan, bool conditional, PhpMemberAttributes attributes, IEnumerable<FormalTypeParam> typeParamsOpt, INamedTypeRef baseClassOpt, IEnumerable<INamedTypeRef> implements, IEnumerable<LangElement> members, Span bodySpan)
        {
            // implements may be null here and is passed on as null.
            var type = new AnonymousTypeDecl(span, headingSpan, conditional, attributes, baseClassOpt, implements?.ToArray(), ToList<TypeMemberDecl>(members), bodySpan);
            SetTypeParents(type);
            return new AnonymousTypeRef(span, type);
        }

        /// <summary>
        /// Reads the base class, interfaces and members back from the declaration, so it reparents
        /// whatever the declaration stores rather than the arguments. BaseClass may be null, but
        /// ImplementsList and Members are enumerated and must be non-null on the constructed
        /// declaration.
        /// </summary>
        void SetTypeParents(TypeDecl type)
        {
            SetParent(type.BaseClass, type);
            foreach (var i in type.ImplementsList)
            {
                SetParent(i, type);
            }

            foreach (var m in type.Members)
            {
                m.ContainingElement = type;
            }
        }

        public virtual LangElement Lambda(Span span, Span headingSpan, bool aliasReturn, TypeRef returnType, FormalParam[] formalParams, Span formalParamsSpan, FormalParam[] lexicalVars, LangElement body)
        {
            var lambda = new LambdaFunctionExpr(span, headingSpan, new Signature(aliasReturn, formalParams, formalParamsSpan), lexicalVars, returnType, (BlockStmt)body);
            SetParents(lambda, formalParams, returnType, body);
            // Lexical variables are optional: null is skipped, and each one given is parented to
            // the closure in the same way as a parameter.
            if (lexicalVars != null)
            {
                foreach (var v in lexicalVars)
                {
                    v.ContainingElement = lambda;
                }
            }

            return lambda;
        }

        public virtual LangElement ArrowFunc(Span span, Span headingSpan, bool aliasReturn, TypeRef returnType, FormalParam[] formalParams, Span formalParamsSpan, LangElement expression)
        {
            // The single expression is cast to Expression and passed to SetParents as the body, so
            // it becomes the arrow function's child.
            var lambda = new ArrowFunctionExpr(span, headingSpan, new Signature(aliasReturn, formalParams, formalParamsSpan), returnType, (Expression)expression);
            SetParents(lambda, formalParams, returnType, expression);
            return lambda;
        }

        public virtual FormalParam Parameter(Span span, VariableNameRef name, TypeRef type, FormalParam.Flags flags, LangElement initValue, PhpMemberAttributes constructorPropertyFlags = PhpMemberAttributes.None, IList<PropertyHookDecl> hooks = null)
        {
            // initValue must be an Expression or null; the cast throws for any other node kind.
            var p = new FormalParam(span, name, type, flags, (Expression)initValue, constructorPropertyFlags);
            SetParent(type, p);
            SetParent(initValue, p);
            // Hooks are assigned only when at least one exists, so a parameter given null or an
            // empty list keeps whatever PropertyHooks the constructor set.
            if (hooks != null && hooks.Count != 0)
            {
                p.PropertyHooks = hooks;
                foreach (var h in hooks)
                {
                    h.ContainingElement = p;
                }
            }

            return p;
        }

        public virtual LangElement DeclList(Span span, PhpMemberAttributes attributes, IReadOnlyList<LangElement> decls, TypeRef type)
        {
            LangElement list;
            // The list kind follows the first declaration: GlobalConstantDecl gives a global
            // constant list, ClassConstantDecl a class constant list, and anything else, an empty
            // list included, a field list. Every element is then cast to that one type, so a mixed
            // list throws InvalidCastException. decls must be non-null, because Count is read.
            if (decls.Count != 0 && decls[0] is GlobalConstantDecl)
            {
                list = new GlobalConstDeclList(span, decls.Cast<GlobalConstantDecl>().ToList());
            }
            else if (decls.Count != 0 && decls[0] is ClassConstantDecl)
            {
                list = new ConstDeclList(span, attributes, decls.Cast<ClassConstantDecl>().ToList(), type);
            }
            else
            {
                list = new FieldDeclList(span, attributes, decls.Cast<FieldDecl>().ToList(), type);
            }

            // type may be null, in which case SetParent does nothing.
            SetParent(type, list);
            return list;
        }

        public virtual LangElement FieldDecl(Span span, VariableNameRef name, LangElement initializerOpt)
        {
            // A null initializer means no default value; the cast accepts null.
            var f = new FieldDecl(span, name, (Expression)initializerOpt);
            SetParent(initializerOpt, f);
            return f;
        }

        public virtual LangElement PropertyDecl(Span span, PhpMemberAttributes attributes, VariableNameRef name, TypeRef type, LangElement initializerOpt, IList<PropertyHookDecl> hooks)
        {
            // Unlike Parameter, hooks is always stored and enumerated, so it must be a list
            // (possibly empty), never null.
            var p = new PropertyDecl(span, attributes, name, type, (Expression)initializerOpt, hooks);
            SetParent(type, p);
            SetParent(initializerOpt, p);
            foreach (var h in hooks)
            {
                h.ContainingElement = p;
            }

            return p;
        }

        public virtual PropertyHookDecl PropertyHook(Span span, PhpMemberAttributes attributes, NameRef name, bool aliasReturn, FormalParam[] formalParams, Span formalParamsSpan, LangElement body)
        {
            // body is cast to Statement; the null return type passed to SetParents is skipped by
            // SetParent.
            var h = new PropertyHookDecl(span, attributes, name, new Signature(aliasReturn, formalParams, formalParamsSpan), (Statement)body);
            SetParents(h, formalParams, null, body);
            return h;
        }

        /// <summary>
        /// Declarations with one child use SetParentOf, which parents the child if there is one and
        /// returns the new declaration.
        /// </summary>
        public virtual LangElement ClassConstDecl(Span span, VariableNameRef name, LangElement initializer)
            => SetParentOf(new ClassConstantDecl(span, name, (Expression)initializer), initializer);

        public virtual LangElement GlobalConstDecl(Span span, bool conditional, VariableNameRef name, LangElement initializer)
            => SetParentOf(new GlobalConstantDecl(span, conditional, name, (Expression)initializer), initializer);

        public virtual LangElement EnumCase(Span span, VariableNameRef name, LangElement valueOpt)
            => SetParentOf(new EnumCaseDecl(span, name, (Expression)valueOpt), valueOpt);

        public virtual LangElement TraitUse(Span span, IEnumerable<TypeRef> traits, LangElement adaptationsBlockOpt)
        {
            // traits must be non-null; the adaptation block may be null, and both the cast and
            // SetParentOf accept that.
            var use = new TraitsUse(span, traits.ToList(), (TraitAdaptationBlock)adaptationsBlockOpt);
            foreach (var t in use.TraitsList)
            {
                t.ContainingElement = use;
            }

            return SetParentOf(use, adaptationsBlockOpt);
        }

        public virtual LangElement TraitAdaptationBlock(Span span, IEnumerable<LangElement> adaptations)
        {
            var block = new TraitAdaptationBlock(span, ToList<TraitsUse.TraitAdaptation>(adaptations));
            foreach (var a in block.Adaptations)
            {
                a.ContainingElement = block;
            }

            return block;
        }

        public virtual LangElement TraitAdaptationPrecedence(Span span, Tuple<TypeRef, NameRef> name, IEnumerable<TypeRef> precedences)
        {
            var a = new TraitsUse.TraitAdaptationPrecedence(span, name, precedences.ToList());
            // name pairs a trait type with a method name; only the type is an element that can be
            // parented, and a null type is skipped.
            SetParent(name.Item1, a);
            foreach (var t in a.IgnoredTypes)
            {
                t.ContainingElement = a;
            }

            return a;
        }

        public virtual LangElement TraitAdaptationAlias(Span span, Tuple<TypeRef, NameRef> name, NameRef identifierOpt, PhpMemberAttributes? attributeOpt)
            => SetParentOf(new TraitsUse.TraitAdaptationAlias(span, name, identifierOpt, attributeOpt), name.Item1);

        /// <summary>
        /// The use clauses are copied into a list and given no parent.
        /// </summary>
        public virtual LangElement Use(Span span, IEnumerable<UseBase> uses, AliasKind kind) => new UseStatement(span, uses.ToList(), kind);

        public virtual LangElement Attribute(Span span, TypeRef classref, CallSignature signature)
        {
            var attr = new AttributeElement(span, classref, signature);
            SetParent(classref, attr);
            // Arguments of the attribute are parented directly to the attribute, in the same way
            // SetSignatureParents does for calls.
            foreach (var p in signature.Parameters)
            {
                p.ContainingElement = attr;
            }

            return attr;
        }

        public virtual LangElement AttributeGroup(Span span, IList<LangElement> attributes)
        {
            // Each attribute must be an IAttributeElement; the cast throws otherwise.
            var group = new AttributeGroup(span, attributes.Cast<IAttributeElement>().ToList());
            foreach (var a in group.Attributes)
            {
                a.ContainingElement = group;
            }

            return group;
        }

        public virtual LangElement PHPDoc(Span span, IDocBlock block) => new PHPDocStmt(block);

        public virtual LangElement Declare(Span span, IEnumerable<LangElement> decls, LangElement statement)
        {
            // Each directive inside declare(...) is held as a GlobalConstantDecl, so every entry
            // in decls must be one.
            var d = new DeclareStmt(span, ToList<GlobalConstantDecl>(decls), (Statement)statement);
            foreach (var c in d.Decls)
            {
                c.ContainingElement = d;
            }

            return SetParentOf(d, statement);
        }

        /// <summary>
        /// Returns the parent, so nested calls attach several children to one node in a single
        /// expression: SetParentOf(SetParentOf(n, a), b) parents a and then b to n.
        /// </summary>
        static T SetParentOf<T>(T parent, ILangElement child) where T : LangElement
        {
            SetParent(child, parent);
            return parent;
        }

        /// <summary>
        /// A null child list is skipped, and SetParent skips any null entries inside it.
        /// </summary>
        static T SetParentOf<T>(T parent, IEnumerable<ILangElement> children) where T : LangElement
        {
            if (children != null)
            {
                foreach (var c in children)
                {
                    SetParent(c, parent);
                }
            }

            return parent;
        }

        #endregion

        #region statements

        public virtual LangElement Block(Span span, IEnumerable<LangElement> statements)
        {
            // Null statements become an empty list; each entry must be a Statement.
            var block = new BlockStmt(span, ToList<Statement>(statements));
            return SetParentOf(block, block.Statements);
        }

        public virtual LangElement ColonBlock(Span span, IEnumerable<LangElement> statements, Tokens endToken)
        {
            // Goes through the virtual Block, so a derived factory's result is used; the colon and
            // end tokens are set only when that result is a BlockStmt.
            var block = Block(span, statements);
            if (block is BlockStmt b)
            {
                // Records the colon form: the opening token is T_COLON and the closing token is
                // the end token the caller passes.
                b.OpeningToken = Tokens.T_COLON;
                b.ClosingToken = endToken;
            }

            return block;
        }

        public virtual LangElement ExpressionStmt(Span span, LangElement expression) => SetParentOf(new ExpressionStmt(span, (Expression)expression), expression);

        public virtual LangElement EmptyStmt(Span span) => new EmptyStmt(span);

        public virtual LangElement Echo(Span span, IEnumerable<LangElement> parameters)
        {
            var echo = new EchoStmt(span, ToList<Expression>(parameters));
            return SetParentOf(echo, echo.Parameters);
        }

        public virtual LangElement InlineHtml(Span span, string html)
        {
            // Inline HTML becomes an echo statement of one string literal with the same span,
            // built with the extra constructor flag set to true.
            var echo = new EchoStmt(span, new Expression[] { new StringLiteral(span, html) }, true);
            return SetParentOf(echo, echo.Parameters);
        }

        public virtual LangElement If(Span span, LangElement condOpt, Span condSpan, LangElement body, LangElement elseOpt)
        {
            var conditions = new List<ConditionalStmt>();
            // The first branch runs from the statement's start to the end of its body, or to the
            // end of the whole statement when the body span is invalid. Example: statement 0..50
            // with a body ending at 25 gives a first branch of 0..25.
            var first = new ConditionalStmt(Span.FromBounds(span.Start, body.Span.IsValid ? body.Span.End : span.End), (Expression)condOpt, (Statement)body) { ParenthesesSpan = condSpan };
            SetParent(condOpt, first);
            SetParent(body, first);
            conditions.Add(first);
            // An else branch that is itself an IfStmt is flattened: its conditions are appended
            // after the first one and the nested IfStmt node is not kept. Example: If(a, x, If(b,
            // y, z)) ends as one IfStmt with three ConditionalStmts, for a, for b, and one with a
            // null condition for z.
            if (elseOpt is IfStmt elseIf)
            {
                conditions.AddRange(elseIf.Conditions);
            }
            else if (elseOpt != null)
            {
                // A plain else becomes a ConditionalStmt with a null condition that spans the else
                // body.
                var e = new ConditionalStmt(elseOpt.Span, null, (Statement)elseOpt);
                SetParent(elseOpt, e);
                conditions.Add(e);
            }

            var stmt = new IfStmt(span, conditions);
            // Every collected condition, including those moved out of a nested IfStmt, is
            // reparented to the new statement.
            return SetParentOf(stmt, conditions);
        }

        /// <summary>
        /// While and Do build the same WhileStmt and differ only in the loop kind; the nested
        /// SetParentOf calls parent the condition and then the body.
        /// </summary>
        public virtual LangElement While(Span span, LangElement cond, Span condSpan, LangElement body)
            => SetParentOf(SetParentOf(new WhileStmt(span, WhileStmt.Type.While, (Expression)cond, (Statement)body) { ParenthesesSpan = condSpan }, cond), body);

        public virtual LangElement Do(Span span, LangElement body, LangElement cond, Span condSpan)
            => SetParentOf(SetParentOf(new WhileStmt(span, WhileStmt.Type.Do, (Expression)cond, (Statement)body) { ParenthesesSpan = condSpan }, cond), body);

        public virtual LangElement For(Span span, IEnumerable<LangElement> init, IEnumerable<LangElement> cond, IEnumerable<LangElement> action, Span condSpan, LangElement body)
        {
            // Each of the three clauses may hold several expressions or be null, which becomes an
            // empty list; condSpan is stored as ConditionSpan.
            var f = new ForStmt(span, ToList<Expression>(init), ToList<Expression>(cond), ToList<Expression>(action), (Statement)body) { ConditionSpan = condSpan };
            SetParentOf(f, f.InitExList);
            SetParentOf(f, f.CondExList);
            SetParentOf(f, f.ActionExList);
            return SetParentOf(f, body);
        }

        public virtual LangElement Foreach(Span span, LangElement enumeree, ForeachVar keyOpt, ForeachVar value, LangElement body)
        {
            // keyOpt is null when the loop has no key; each ForeachVar wraps a variable together
            // with its alias flag.
            var f = new ForeachStmt(span, (Expression)enumeree, keyOpt, value, (Statement)body);
            SetParent(enumeree, f);
            SetParent(keyOpt, f);
            SetParent(value, f);
            return SetParentOf(f, body);
        }

        public virtual ForeachVar ForeachVariable(Span span, LangElement variable, bool alias)
            => SetParentOf(new ForeachVar(span, (Expression)variable, alias), variable);

        public virtual LangElement Switch(Span span, LangElement value, List<LangElement> block)
        {
            // block holds the case and default items, and each must be a SwitchItem.
            var s = new SwitchStmt(span, (Expression)value, block.Cast<SwitchItem>().ToList());
            SetParent(value, s);
            return SetParentOf(s, s.SwitchItems);
        }

        public virtual LangElement Case(Span span, LangElement valueOpt, LangElement block)
        {
            // The block only carries the statements: its Statements list is taken and the
            // BlockStmt itself is dropped, so block must be a non-null BlockStmt.
            var statements = ((BlockStmt)block).Statements;
            // A null value gives a DefaultItem; otherwise a CaseItem holds the value.
            SwitchItem item = valueOpt != null ? new CaseItem(span, (Expression)valueOpt, statements) : new DefaultItem(span, statements);
            SetParent(valueOpt, item);
            // The statements that Block parented to the carrier block are moved to the case item.
            return SetParentOf(item, statements);
        }

        public virtual LangElement Jump(Span span, JumpStmt.Types type, LangElement exprOpt) => SetParentOf(new JumpStmt(span, type, (Expression)exprOpt), exprOpt);

        public virtual LangElement Global(Span span, List<LangElement> variables)
        {
            // variables must be non-null, and each entry a SimpleVarUse.
            var g = new GlobalStmt(span, variables.Cast<SimpleVarUse>().ToList());
            return SetParentOf(g, g.VarList);
        }

        public virtual LangElement Static(Span span, IEnumerable<LangElement> staticVariables)
        {
            var s = new StaticStmt(span, ToList<StaticVarDecl>(staticVariables));
            return SetParentOf(s, s.StVarList);
        }

        /// <summary>
        /// The name's span starts at the declaration's start and is one character longer than the
        /// name, which is stored without the dollar sign. Example: a declaration at offset 100 for
        /// name count (5 characters) gives a span of length 6 from 100.
        /// </summary>
        public virtual LangElement StaticVarDecl(Span span, VariableName name, LangElement initializerOpt)
            => SetParentOf(new StaticVarDecl(span, new VariableNameRef(new Span(span.Start, name.Value.Length + 1), name), (Expression)initializerOpt), initializerOpt);

        public virtual LangElement Unset(Span span, IEnumerable<LangElement> variables)
        {
            // Null variables become an empty list; each must be a VarLikeConstructUse.
            var u = new UnsetStmt(span, ToList<VarLikeConstructUse>(variables));
            return SetParentOf(u, u.VarList);
        }

        public virtual LangElement TryCatch(Span span, LangElement body, IEnumerable<LangElement> catches, LangElement finallyBlockOpt)
        {
            // body must be a BlockStmt and the finally part a FinallyItem or null; null catches
            // give an empty list.
            var t = new TryStmt(span, (BlockStmt)body, ToList<CatchItem>(catches), (FinallyItem)finallyBlockOpt);
            SetParent(body, t);
            SetParent(finallyBlockOpt, t);
            return SetParentOf(t, t.Catches);
        }

        public virtual LangElement Catch(Span span, TypeRef typeOpt, DirectVarUse variable, LangElement block)
        {
            var c = new CatchItem(span, typeOpt, variable, (BlockStmt)block);
            // typeOpt may be null, and SetParent skips it.
            SetParent(typeOpt, c);
            SetParent(variable, c);
            return SetParentOf(c, block);
        }

        public virtual LangElement Finally(Span span, LangElement block) => SetParentOf(new FinallyItem(span, (BlockStmt)block), block);

        public virtual LangElement Throw(Span span, LangElement expression) => SetParentOf(new ThrowEx(span, (Expression)expression), expression);

        /// <summary>
        /// Labels and goto targets reuse VariableNameRef to carry the label text and its span; they
        /// have no child elements.
        /// </summary>
        public virtual LangElement Goto(Span span, string label, Span labelSpan) => new GotoStmt(span, new VariableNameRef(labelSpan, label));

        public virtual LangElement Label(Span span, string label, Span labelSpan) => new LabelStmt(span, new VariableNameRef(labelSpan, label));

        #endregion

        #region expressions

        /// <summary>
        /// Literal.Create builds the node from the parsed value and the text as written; literals
        /// have no children to parent.
        /// </summary>
        public virtual LangElement Literal(Span span, object value, ReadOnlySpan<char> originalValue) => Ast.Literal.Create(span, value, originalValue);

        public virtual LangElement Literal(Span span, long value, ReadOnlySpan<char> originalValue) => Ast.Literal.Create(span, value, originalValue);

        public virtual LangElement Literal(Span span, double value, ReadOnlySpan<char> originalValue) => Ast.Literal.Create(span, value, originalValue);

        public virtual LangElement StringEncapsedExpression(Span span, LangElement expression, Tokens openDelimiter)
            => SetParentOf(Ast.EncapsedExpression.Create(span, (Expression)expression, openDelimiter), expression);

        public virtual LangElement EncapsedExpression(Span span, LangElement expression, Tokens openDelimiter)
            => SetParentOf(Ast.EncapsedExpression.Create(span, (Expression)expression, openDelimiter), expression);

        public virtual LangElement Concat(Span span, IEnumerable<LangElement> expressions)
        {
            var c = new ConcatEx(span, ToList<Expression>(expressions));
            return SetParentOf(c, c.Expressions);
        }

        /// <summary>
        /// DirectVarUse.Create builds the node from the name and the optional object it is accessed
        /// on; only that object is parented.
        /// </summary>
        public virtual LangElement Variable(Span span, string name, LangElement memberOfOpt, bool hasDollar = true)
            => SetParentOf(DirectVarUse.Create(span, new VariableName(name), (Expression)memberOfOpt), memberOfOpt);

        /// <summary>
        /// The name comes from an expression here, so both that expression and the optional object
        /// are parented.
        /// </summary>
        public virtual LangElement Variable(Span span, LangElement nameExpr, LangElement memberOfOpt)
            => SetParentOf(SetParentOf(new IndirectVarUse(span, (Expression)nameExpr, (Expression)memberOfOpt), nameExpr), memberOfOpt);

        public virtual LangElement StaticVariable(Span span, TypeRef typeRef, VariableName name, Span nameSpan)
            => SetParentOf(new DirectStFldUse(span, typeRef, name, nameSpan), typeRef);

        public virtual LangElement StaticVariable(Span span, TypeRef typeRef, LangElement nameExpr)
            => SetParentOf(SetParentOf(new IndirectStFldUse(span, typeRef, (Expression)nameExpr), typeRef), nameExpr);

        public virtual LangElement ArrayItem(Span span, bool braces, LangElement expression, LangElement indexOpt)
            => SetParentOf(SetParentOf(new ItemUse(span, (Expression)expression, (Expression)indexOpt, braces), expression), indexOpt);

        public virtual LangElement ConstUse(Span span, TranslatedQualifiedName name) => new GlobalConstUse(span, name);

        public virtual LangElement ClassConstUse(Span span, TypeRef tref, Name name, Span nameSpan)
        {
            // A constant named class, as in the Foo::class form, becomes a PseudoClassConstUse;
            // any other name becomes a DirectClassConstUse holding the name and its span.
            ClassConstUse use = name.Equals("class")
                ? new PseudoClassConstUse(span, tref, PseudoClassConstUse.Types.Class, nameSpan)
                : new DirectClassConstUse(span, tref, new VariableNameRef(nameSpan, name.Value));
            return SetParentOf(use, tref);
        }

        public virtual LangElement ClassConstUse(Span span, TypeRef tref, LangElement nameExpr)
            => SetParentOf(SetParentOf(new IndirectClassConstUse(span, tref, (Expression)nameExpr), tref), nameExpr);

        public virtual LangElement PseudoConstUse(Span span, PseudoConstUse.Types type) => new PseudoConstUse(span, type);

        /// <summary>
        /// Parents each argument of the call's signature to the call and returns the call, so it
        /// can wrap a SetParentOf chain.
        /// </summary>
        static T SetSignatureParents<T>(T call, CallSignature signature) where T : LangElement
        {
            foreach (var p in signature.Parameters)
            {
                p.ContainingElement = call;
            }

            return call;
        }

        public virtual LangElement Call(Span span, TranslatedQualifiedName name, CallSignature signature, LangElement memberOfOpt)
            => SetSignatureParents(SetParentOf(new DirectFcnCall(span, name, signature, (Expression)memberOfOpt), memberOfOpt), signature);

        public virtual LangElement Call(Span span, LangElement nameExpr, CallSignature signature, LangElement memberOfOpt)
            => SetSignatureParents(SetParentOf(SetParentOf(new IndirectFcnCall(span, (Expression)nameExpr, signature, (Expression)memberOfOpt), nameExpr), memberOfOpt), signature);

        public virtual LangElement Call(Span span, Name name, Span nameSpan, CallSignature signature, TypeRef typeRef)
            => SetSignatureParents(SetParentOf(new DirectStMtdCall(span, typeRef, new NameRef(nameSpan, name), signature), typeRef), signature);

        public virtual LangElement Call(Span span, LangElement nameExpr, CallSignature signature, TypeRef typeRef)
            => SetSignatureParents(SetParentOf(SetParentOf(new IndirectStMtdCall(span, typeRef, (Expression)nameExpr, signature), typeRef), nameExpr), signature);

        public virtual ActualParam ActualParameter(Span span, LangElement expr, ActualParam.Flags flags, VariableNameRef? nameOpt = null)
            => SetParentOf(new ActualParam(span, (Expression)expr, flags, nameOpt), expr);

        public virtual LangElement New(Span span, TypeRef classNameRef, IEnumerable<ActualParam> argsOpt, Span argsSpan)
        {
            // A missing argument list still yields an empty list, and the arguments are reparented
            // from the signature stored on the NewEx rather than from argsOpt.
            var newEx = new NewEx(span, classNameRef, argsOpt?.ToList() ?? new List<ActualParam>(), argsSpan);
            return SetSignatureParents(SetParentOf(newEx, classNameRef), newEx.CallSignature);
        }

        public virtual LangElement NewArray(Span span, IEnumerable<ArrayItem> itemsOpt, bool isShortSyntax)
        {
            var array = new ArrayEx(span, itemsOpt?.ToList() ?? new List<ArrayItem>(), isShortSyntax);
            return SetParentOf(array, array.Items);
        }

        public virtual LangElement List(Span span, IEnumerable<ArrayItem> targets, bool isShortSyntax)
        {
            // List destructuring reuses ArrayEx with isList set; targets must be non-null, unlike
            // NewArray's items.
            var list = new ArrayEx(span, targets.ToList(), isShortSyntax, isList: true);
            return SetParentOf(list, list.Items);
        }

        public virtual ArrayItem ArrayItemValue(Span span, LangElement indexOpt, LangElement valueExpr)
            => SetParentOf(SetParentOf(new ArrayItem(span, (Expression)indexOpt, (Expression)valueExpr), indexOpt), valueExpr);

        public virtual ArrayItem ArrayItemRef(Span span, LangElement indexOpt, LangElement variable)
            => SetParentOf(SetParentOf(new ArrayItem(span, (Expression)indexOpt, (Expression)variable, isByRef: true), indexOpt), variable);

        public virtual ArrayItem ArrayItemSpread(Span span, LangElement expression)
            => SetParentOf(new ArrayItem(span, null, (Expression)expression, isSpread: true), expression);

        public virtual LangElement Assignment(Span span, LangElement target, LangElement value, Operations assignOp)
        {
            // Reference assignment becomes RefAssignEx; every other operation, plain or compound,
            // becomes ValueAssignEx, which keeps the operation.
            AssignEx assign = assignOp == Operations.AssignRef
                ? new RefAssignEx(span, (Expression)target, (Expression)value)
                : new ValueAssignEx(span, assignOp, (Expression)target, (Expression)value);
            return SetParentOf(SetParentOf(assign, target), value);
        }

        public virtual LangElement BinaryOperation(Span span, Operations operation, LangElement leftExpression, LangElement rightExpression)
            => SetParentOf(SetParentOf(new BinaryEx(span, operation, (Expression)leftExpression, (Expression)rightExpression), leftExpression), rightExpression);

        public virtual LangElement UnaryOperation(Span span, Operations operation, LangElement expression)
            => SetParentOf(new UnaryEx(span, operation, (Expression)expression), expression);

        public virtual LangElement IncrementDecrement(Span span, LangElement refexpression, bool inc, bool post)
            => SetParentOf(new IncDecEx(span, inc, post, (VarLikeConstructUse)refexpression), refexpression);

        /// <summary>
        /// trueExprOpt is null for the short form that omits the middle operand; SetParentOf skips
        /// it.
        /// </summary>
        public virtual LangElement ConditionalEx(Span span, LangElement condExpr, LangElement trueExprOpt, LangElement falseExpr)
            => SetParentOf(SetParentOf(SetParentOf(new ConditionalEx(span, (Expression)condExpr, (Expression)trueExprOpt, (Expression)falseExpr), condExpr), trueExprOpt), falseExpr);

        public virtual LangElement InstanceOf(Span span, LangElement expression, TypeRef typeRef)
            => SetParentOf(SetParentOf(new InstanceOfEx(span, (Expression)expression, typeRef), expression), typeRef);

        public virtual LangElement Isset(Span span, IEnumerable<LangElement> variables)
        {
            // Null variables become an empty list, and each entry must be a VarLikeConstructUse.
            var isset = new IssetEx(span, ToList<VarLikeConstructUse>(variables));
            return SetParentOf(isset, isset.VarList);
        }

        public virtual LangElement Empty(Span span, LangElement expression) => SetParentOf(new EmptyEx(span, (Expression)expression), expression);

        public virtual LangElement Exit(Span span, LangElement statusOpt) => SetParentOf(new ExitEx(span, (Expression)statusOpt), statusOpt);

        public virtual LangElement Eval(Span span, LangElement code) => SetParentOf(new EvalEx(span, (Expression)code), code);

        public virtual LangElement Inclusion(Span span, bool conditional, InclusionTypes type, LangElement fileNameExpression)
            => SetParentOf(new IncludingEx(span, conditional, type, (Expression)fileNameExpression), fileNameExpression);

        public virtual LangElement Shell(Span span, LangElement command) => SetParentOf(new ShellEx(span, (Expression)command), command);

        public virtual LangElement Yield(Span span, LangElement keyOpt, LangElement valueOpt)
            => SetParentOf(SetParentOf(new YieldEx(span, (Expression)keyOpt, (Expression)valueOpt), keyOpt), valueOpt);

        public virtual LangElement YieldFrom(Span span, LangElement fromExpr) => SetParentOf(new YieldFromEx(span, (Expression)fromExpr), fromExpr);

        public virtual LangElement Match(Span span, LangElement value, IEnumerable<MatchArm> arms)
        {
            // arms must be non-null; the matched value and each arm are parented to the match.
            var match = new MatchEx(span, (Expression)value, arms.ToList());
            SetParent(value, match);
            return SetParentOf(match, match.MatchItems);
        }

        public virtual MatchArm MatchArm(Span span, IEnumerable<LangElement> conditionsOpt, LangElement expression)
        {
            // A null condition list stays null instead of becoming an empty list, so an arm
            // without conditions can be told apart; SetParentOf skips a null list.
            var arm = new MatchArm(span, conditionsOpt == null ? null : ToList<Expression>(conditionsOpt), (Expression)expression);
            SetParent(expression, arm);
            return SetParentOf(arm, arm.ConditionList);
        }

        #endregion

        #region type references

        /// <summary>
        /// A plain class name reference has no child elements to parent.
        /// </summary>
        public virtual TypeRef TypeReference(Span span, QualifiedName className) => new ClassTypeRef(span, className);

        /// <summary>
        /// Holds the resolved name and keeps the reference as written as its child.
        /// </summary>
        public virtual TypeRef TranslatedTypeReference(Span span, QualifiedName className, TypeRef originalType)
            => SetParentOf(new TranslatedTypeRef(span, className, originalType), originalType);

        public virtual TypeRef PrimitiveTypeReference(Span span, PrimitiveTypeRef.PrimitiveType type) => new PrimitiveTypeRef(span, type);

        public virtual TypeRef ReservedTypeReference(Span span, ReservedTypeRef.ReservedType type) => new ReservedTypeRef(span, type);

        public virtual TypeRef NullableTypeReference(Span span, TypeRef type) => SetParentOf(new NullableTypeRef(span, type), type);

        public virtual TypeRef TypeReference(Span span, IEnumerable<TypeRef> types)
        {
            // Every member type of the union is parented to it.
            var t = new MultipleTypeRef(span, types.ToList());
            return SetParentOf(t, t.MultipleTypes);
        }

        public virtual TypeRef IntersectionTypeReference(Span span, IEnumerable<TypeRef> types)
        {
            var t = new IntersectionTypeRef(span, types.ToList());
            return SetParentOf(t, t.MultipleTypes);
        }

        /// <summary>
        /// A type given by an expression; that expression must be an Expression and becomes the
        /// reference's child.
        /// </summary>
        public virtual TypeRef TypeReference(Span span, LangElement varName) => SetParentOf(new IndirectTypeRef(span, (Expression)varName), varName);

        #endregion
    }
}
