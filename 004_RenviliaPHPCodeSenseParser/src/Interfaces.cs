using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes;
using QualifiedName = Renvilia.PHP.Syntax.QualifiedName;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.CodeSense.Parser
{
	public interface INodeInfo
    {
        IFileInfo File { get; }

        ILangElement Scope { get; }

        string ElementName { get; }

        Span ElementSpan { get; }

        NodeKind NodeKind { get;  }

        IList<QualifiedName> TypeNames { get; }
    }

	/// <summary>
	/// Adds to INodeInfo the parse context and usage details that completion needs.
	/// </summary>
	public interface ICodeSenseNodeInfo : INodeInfo
    {
	    CodeSenseContext Context { get; }

		NodeUsage Usage { get; }

        Expression IsMemberOf { get; }

        Expression ArrayExpression { get; }

        Span NameSpan { get; }

        string[] Expected { get; }

        HashSet<string> Except { get; }

        ICodeSenseNodeInfo With(INodeInfo other);
	}

	/// <summary>
	/// Flags are combined; composite values carry their category bit, so testing IsDeclaration or
	/// IsTypeMember matches every declaration or member kind.
	/// </summary>
	[Flags]
    public enum NodeUsage : uint
    {
        None = 0x0u,

        New = 0x1,
        Throw = 0x2,
        /// <summary>
        /// Both New and Throw are set, so a ThrowNew value also passes a test for either flag
        /// alone.
        /// </summary>
        ThrowNew = New | Throw,
        InstanceOf = 0x4,
        Extends = 0x8,
        Implements = 0x10,
        Local = 0x20,

        /// <summary>
        /// Each member kind carries IsTypeMember, so comparing with HasFlag(StaticTypeMember) also
        /// requires that bit.
        /// </summary>
        StaticTypeMember = 0x40 | IsTypeMember,
        InstanceTypeMember = 0x80 | IsTypeMember,
        StaticField = 0x100 | IsTypeMember,

        LocalVariable = 0x200,
        GlobalVariable = 0x400,
        Label = 0x800,

        Keyword = 0x1000,

        FunctionDeclaration = IsDeclaration | 0x2000,
        TypeDeclaration = IsDeclaration | 0x4000,
        NamespaceDeclaration = IsDeclaration | 0x8000,
        ConstDeclaration = IsDeclaration | 0x10000,
        FieldDeclaration = IsDeclaration | 0x20000,
        ParameterDeclaration = IsDeclaration | 0x40000,

        PropertyHookDeclaration = IsDeclaration | 0x80000,

        AsIdentifier = 0x100000,
        Use = 0x200000,

        /// <summary>
        /// A shared category bit, included in each declaration kind above.
        /// </summary>
        IsDeclaration = 0x400000,
        PHPDoc = 0x800000,
        IsTypeMember = 0x1000000,
        AttributeName = 0x2000000,
        ArrayIndex = 0x4000000,
		TraitAdaptationName = 0x8000000,
		Path = 0x10000000,
		String = 0x20000000,
		TypeHint = 0x40000000,

        /// <summary>
        /// A type name is expected, e.g. inside a type declaration.
        /// </summary>
        Type = 0x80000000,

        /// <summary>
        /// A class after <c>extends</c>.
        /// </summary>
        TypeReference = Extends,

        /// <summary>
        /// An interface after <c>implements</c> or in an interface header.
        /// </summary>
        ITypeReference = Implements,

        // names the completion (003) tests, for the values above
        Instantiation = New,
        Exception = Throw,
        Instanceof = InstanceOf,
        Class = Extends,
        Interface = Implements,
        Attributes = AttributeName,
        LabelGoTo = Label,
        Trait = Use,
        TraitAdaptation = TraitAdaptationName,
        Declaration = IsDeclaration,
        MemberAccess = IsTypeMember,
        // names the language server (052) uses, for the values above
        NamespaceUse = Use,
        Include = Path,
        Require = Path | Keyword,
        Inherits = Extends | Implements,
        DocComment = PHPDoc,
        ClassDocComment = PHPDoc | Type,
        /// <summary>A class name that is not a type hint: after <c>new</c>, so its constructor applies.</summary>
        NoTypeName = New,
        /// <summary>A plain name with no particular usage.</summary>
        Name = None,

        /// <summary>
        /// Bits that, with <see cref="MemberAccess"/>, make <see cref="StaticTypeMember"/> (<c>A::</c>),
        /// <see cref="InstanceTypeMember"/> (<c>$a-&gt;</c>) and <see cref="StaticField"/> (<c>A::$</c>).
        /// </summary>
        Static = 0x40,
        Property = 0x80,
        VariableProperty = 0x100,
        VarPropertyName = StaticField,

        /// <summary>
        /// Bits that, with <see cref="Declaration"/>, make <see cref="FunctionDeclaration"/>,
        /// <see cref="NamespaceDeclaration"/> and <see cref="PropertyHookDeclaration"/>.
        /// </summary>
        Override = 0x2000,
        Namespace = 0x8000,
        PropertyHook = 0x80000,

        // names code sense (003) tests, for the values above
        Constant = Keyword,
        KeywordOrConstant = Keyword,
        PathName = Path,
        TypeName = TypeHint,
        UsageType = TypeHint,
        ClassName = Class,
        Statement = Label,
        QualifiedName = Use,
        UsageUse = Use,
        UsageNamespace = Namespace,
        UsageClassConstant = StaticTypeMember,
        UsageParameters = ParameterDeclaration,
        UsageFunctionParameterType = ParameterDeclaration | TypeHint,
        VariableName = StaticTypeMember,
    }


   
}
