using System;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Kind of a node of the code model, as flags.
    /// The symbol kind is one of <see cref="Variable"/> (7), <see cref="Function"/> (8), <see cref="Type"/> (16),
    /// <see cref="Constant"/> (32), <see cref="Label"/> (128) or <see cref="Keyword"/> (256), all under the mask 447,
    /// and <see cref="Namespace"/> (64); <see cref="Member"/> (512) marks a member of a type, so a method is
    /// <c>Function | Member</c> (520) and a property <c>Variable | Member</c>. The other bits refine the kind.
    /// The language server tests these kinds and the mask 447 (NodeUtils.GetSymbolKind and others).
    /// </summary>
    [Flags]
    public enum NodeKind
    {
        None = 0,

        /// <summary>
        /// A variable (local, global, parameter, <c>$this</c>); with <see cref="Member"/> a property.
        /// </summary>
        Variable = 1 << 0 | 1 << 1 | 1 << 2,

        Function = 1 << 3,

        /// <summary>
        /// A class, interface, trait or enum.
        /// </summary>
        Type = 1 << 4,

        Constant = 1 << 5,

        Namespace = 1 << 6,

        Label = 1 << 7,

        Keyword = 1 << 8,

        /// <summary>
        /// Member of a type.
        /// </summary>
        Member = 1 << 9,

        /// <summary>
        /// An unqualified function or constant name that falls back to the global one.
        /// </summary>
        LocalIsUnqualified = 1 << 10,

        /// <summary>Marked <c>@internal</c>: not part of the public API of its package.</summary>
        Internal = 1 << 11,

        /// <summary>
        /// <c>$this</c>.
        /// </summary>
        This = 1 << 12 | Variable,

        /// <summary>
        /// A parameter is a local of its routine; refactoring (010) finds a parameter and a local by the same kind.
        /// </summary>
        Parameter = Variable,

        /// <summary>Not offered in completion or navigation (e.g. marked to be ignored).</summary>
        Ignore = 1 << 14,

        /// <summary>
        /// The node stands for an expression, e.g. a call.
        /// </summary>
        Expression = 1 << 15,

        ReadOnly = 1 << 16,

        /// <summary>
        /// Magic (PHPDoc <c>@method</c>, <c>@property</c>, magic constants).
        /// </summary>
        Magic = 1 << 17,

        /// <summary>
        /// A template type name or a type alias declared in PHPDoc (a flag on <see cref="Type"/>).
        /// </summary>
        TemplateTypeName = 1 << 18,

        File = 1 << 19,

        /// <summary>
        /// A referenced library or project.
        /// </summary>
        Reference = 1 << 20,

        /// <summary>
        /// An alias of another node.
        /// </summary>
        NameIsAlias = 1 << 21,

        DocTag = 1 << 22,

        /// <summary>
        /// A WordPress hook name.
        /// </summary>
        WPHook = 1 << 23,

        /// <summary>
        /// A function node made from a callable type reference (a lambda's signature).
        /// </summary>
        TypeRefNode = 1 << 24 | Function,

        /// <summary>
        /// A string that names no symbol by itself (numeric-string).
        /// </summary>
        DirectTypeRef = 1 << 25,

        /// <summary>Deprecated.</summary>
        Deprecated = 1 << 26,

        /// <summary>
        /// A string naming a class, <c>class-string&lt;T&gt;</c> (and the interface, trait, enum strings): it resolves to a type.
        /// </summary>
        ClassStringTypeRef = Type,

        /// <summary>
        /// A string naming a function, <c>callable-string</c>: it resolves to a function.
        /// </summary>
        CallableTypeRef = Function,

        Local = Variable,

        /// <summary>
        /// A global variable (super globals, <c>$GLOBALS</c> keys, <c>global $x</c>).
        /// </summary>
        Global = LocalIsUnqualified | Variable,

        Statement = Keyword,

        MaskSymbolKind = Namespace | Type | Function | Constant | Variable,

        Class = Type,
        TypeDecl = Type,
        ClassDecl = Type,
        FunctionDecl = Function,
        Const = Constant,
        GlobalConstant = Constant,

        Method = Function | Member,
        MethodDecl = Method,

        /// <summary>
        /// A property (a variable member of a type).
        /// </summary>
        Field = Variable | Member,
        Property = Field,
        FieldDecl = Field,
        ReadOnlyField = Field | ReadOnly,
        ClassConstant = Constant | Member,
        ClassConstDecl = ClassConstant,
        TypeAlias = TemplateTypeName,

        LocalVariable = Variable,
        GlobalVariable = Global,
        ThisVariable = This,

        /// <summary>
        /// Any member: method, property or class constant.
        /// </summary>
        MethodPropertyConst = Member,

        ClassConst = ClassConstant,
        GotoLabel = Label,

        /// <summary>
        /// A file path (include, require).
        /// </summary>
        Path = File,

        /// <summary>
        /// A magic constant (<c>__FILE__</c>, <c>__LINE__</c>, ...).
        /// </summary>
        PseudoConstant = Magic,

        /// <summary>The constructor of a class.</summary>
        Constructor = 1 << 29 | Method,

        /// <summary>An abstract method.</summary>
        AbstractMethod = 1 << 30 | Method,

        /// <summary>A final method.</summary>
        FinalMethod = 1 << 31 | Method,

        // Names the code model (008) uses for the kinds above.
        Undefined = None,
        Hidden = Ignore,
        ClassMember = Member,
        TypeConstant = ClassConstant,
        BuiltinConstant = ClassConstant,
        Source = Reference,
        TypeExt = Type,
        StaticMtd = Method,
        FieldDeconstruct = Property,
        SimpleVariable = Variable,
        // Names code sense (003) uses: kinds of its own nodes and masks of the completion lists.
        Tag = DocTag,
        Ignored = Ignore,
        Import = File,
        TypeMember = Member,
        AnyNamespaceMember = Member,
        VariableLike = Variable,
        GlobalVariableUse = GlobalVariable,
        ConstantUse = Constant,
        GlobalConstantUse = GlobalConstant,
        GlobalFunctionCall = Function,
        FunctionReference = Function,
        FunctionParameter = Namespace,
        SymbolName = Namespace | Type | Function | Constant,
        KeywordLower = Constant | Function | Type,
        VariableKey = Expression,
        BuiltInMember = Magic | Expression,
        Executable = Keyword | DocTag | Magic | Expression,
        StaticMethodName = Label,
        HiddenAttributes = Internal | Ignore | Deprecated,

        /// <summary>A polyfill (a function declared only when it does not exist yet) is hidden like an ignored node.</summary>
        PolyfillFunc = Ignore,

        /// <summary>A property not declared but assigned at run time; like the magic (@property) ones.</summary>
        DynamicProperty = Magic,
        NamedArg = Label | Reference,
        NamedArgument = NamedArg,
        ConstantField = NamedArg,
        LabelStatement = NamedArg,
        // Names refactoring (010) uses: kinds of the searched node, of names in strings, and hint masks.
        UNKNOWN = None,
        VariableName = Variable | Expression,
        FieldConstructUse = Field,
        PropertyVarLikeConstructUse = Member,
        GENERIC_METHOD = Method,
        InterfaceDecl = Type | Statement,
        GlobalConstantDecl = GlobalConstant,
        GlobalConstUse_GlobalConstUse = GlobalConstant,
        CONSTANT_NAME = ClassConstant,
        ClassConstUse_ClassConstUse = ClassConstant,
        TypeReference = ClassStringTypeRef,
        ClassName = TypeReference,
        /// <summary>The searched name is written in a string.</summary>
        StringTypeName = DirectTypeRef,
        Attribute = ClassStringTypeRef,
        Array = CallableTypeRef,
        STRING_LITERAL = DirectTypeRef,
        STRING_LITERAL_TYPE_METHOD_NAME = ClassStringTypeRef | CallableTypeRef,
        STRING_LITERAL_ANY = STRING_LITERAL | STRING_LITERAL_TYPE_METHOD_NAME,
        KindMask = MaskSymbolKind | Member | STRING_LITERAL_ANY,
        AnyMask = ~None,
        AllByNameKind = AnyMask,
        /// <summary>A use of a global constant searched as written (not a declaration).</summary>
        GlobalConstUse = Expression,
        PseudoConstUse = LocalIsUnqualified,
        /// <summary>An import of the searched name also matches an import of the bare (global) name.</summary>
        StrictImport = LocalIsUnqualified,
        /// <summary>A private property.</summary>
        Property_PrivateFlag = Internal,
        PrivateFieldNotMarkedReadOnly = Property_PrivateFlag,
        WithAlias = NameIsAlias,
        // Names the language server (052) uses: kinds of the resolved node, of searched symbols and symbol masks.
        AliasRef = NameIsAlias,
        DefinitionOrReference = Reference,
        UnknownNode = None,
        // modifiers of grouped (use group) and inherited nodes; the code sense parser (004) sets neither
        Group = None,
        Inherit = None,
        VariableUse = Variable,
        DirectVarUse = Variable,
        IndirectVarUse = Variable | Expression,
        VariableDecl = Variable | Statement,
        Object = Type | Expression,
        Element = DirectTypeRef,
        Name = SymbolName,
        FullyQualifiedName = Namespace | Reference,
        TypeRef = Type,
        ClassOrInterfaceName = Type,
        Interface = Type,
        Trait = Type,
        Enum = Type,
        FunctionName = Function,
        MemberFunction = Method,
        MethodDeclaration = Method,
        MethodRef = Method,
        MethodUse = Method,
        PropertyUse = Property,
        MemberVariables = Property,
        ClassConstantUse = ClassConstant,
        /// <summary>The global symbols (types, functions, constants) workspace/symbol asks for besides methods and properties.</summary>
        Constants = Type | Function | Constant,
        STATIC_MEMBER = Member,
        TLANG_RESERVED_NODE_ID_CLASS = Class,
        TLANG_RESERVED_NODE_ID_CLASS_CONST = ClassConstant,
        TLANG_RESERVED_NODE_ID_FIELD = Property,
        TLANG_RESERVED_NODE_ID_FUNC = Function,
        TLANG_RESERVED_NODE_ID_METHOD = Method,
        TLANG_RESERVED_NODE_ID_STATIC_METHOD = Method,
        ResourcePath = File,
        TypeFunctionConstant = Type | Function | Constant,
        MemberAndConst = Member | Function | Constant | Field,
        MatchingNotResource = MaskSymbolKind | Member | Local,
    }
}
