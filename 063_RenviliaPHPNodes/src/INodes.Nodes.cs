using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// A node that stands in under another name for the node returned by Original.
    /// </summary>
    public interface IAliasedNode
    {
        INode Original { get; }
    }

    public interface IAliasedTypeNode : ITypeNode, IAliasedNode
    {
        /// <summary>
        /// Hides the base member with a narrower type, so implementers must also supply
        /// IAliasedNode.Original.
        /// </summary>
        new ITypeNode Original { get; }
    }

    public interface IFieldNode : ITableField, ITableVar, ITableTypeMember, IVariableNode
    {
        bool HasTypeHint { get; }
    }

    /// <summary>
    /// Parameter data is read per index through separate getters. The type-hint getters default to
    /// AnyTypeHint.
    /// </summary>
    public interface IFunctionNode : INode, IHasName, ITableFunction, ITableWithTypeArguments, ITableWithQualifiedName, INodeWithQualifiedName
    {
        TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.AnyTypeHint);
        string ReturnSummary { get; }
        string GetParameterName(int index);
        TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.AnyTypeHint);
        string GetParameterSummary(int index);
        string GetParameterInitValue(int index);
    }

    /// <summary>
    /// A constant node whose type and value text are only filled when they were evaluated.
    /// </summary>
    public interface IConstantNode : INode, IHasName, ITableConstant, INodeWithQualifiedName, ITableWithQualifiedName
    {
        /// <summary>
        /// Type of the constant. Not always evaluated.
        /// </summary>
        string KnownType { get; }
        /// <summary>
        /// Value of the constant. Not always evaluated.
        /// </summary>
        string KnownValue { get; }
    }
    
    /// <summary>
    /// A keyword decides its own validity from the surrounding routine, which may be null, and from
    /// the type declaration.
    /// </summary>
    public interface IKeywordNode : INode, IHasName
    {
        /// <summary>
        /// Gets value indicating the node is valid there.
        /// </summary>
        /// <param name="routine">Node to test. Can be <c>null</c>.</param>
        /// <param name="typeCtx">Type declaration this keyword should be considered within.</param>
        bool IsApplicableIn(IAstNode routine, TypeDecl typeCtx);
    }
    
    /// <summary>
    /// self, parent and static depend on the enclosing type, so they are fetched per type
    /// declaration rather than listed in Keywords.
    /// </summary>
    public interface IGlobalNodesCollection
    {
        /// <summary>
        /// List of PHP auto global variables.
        /// </summary>
        IEnumerable<IVariableNode> AutoGlobalVars { get; }

        /// <summary>
        /// List of PHP keywords such as: <c>self</c>, <c>parent</c>, <c>static</c>, ... .
        /// </summary>
        IEnumerable<IKeywordNode> Keywords { get; }

        /// <summary>
        /// List of PHPDoc keywords that can be used within documentation comment blocks.
        /// </summary>
        IEnumerable<IKeywordNode> PHPDocKeywords { get; }

        /// <summary>
        /// Gets the keyword element that represents the type <c>self</c>.
        /// </summary>
        IKeywordNode GetSelfNode(TypeDecl type);

        /// <summary>
        /// Gets the keyword element that represents the type <c>parent</c>.
        /// </summary>
        IKeywordNode GetParentNode(TypeDecl type);

        /// <summary>
        /// Gets the keyword element that represents the type <c>static</c>.
        /// </summary>
        IKeywordNode GetStaticNode(TypeDecl type);

        /// <summary>
        /// List of special functions.
        /// </summary>
        IEnumerable<IFunctionNode> MagicFunctions { get; }

        /// <summary>
        /// List of special methods.
        /// </summary>
        IEnumerable<IFunctionNode> MagicMethods { get; }
    }
}
