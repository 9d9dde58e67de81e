using System.Collections.Generic;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Where a node is declared.
    /// </summary>
    public interface INodeSpan
    {
        /// <summary>
        /// The parsed file, or <c>null</c> if the node does not come from a parsed file.
        /// </summary>
        SourceUnit SourceUnit { get; }

        /// <summary>
        /// Full path of the file, or <c>null</c>.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Name of the library the node belongs to, or <c>null</c>.
        /// </summary>
        string LibraryName { get; }

        /// <summary>
        /// Position in the parsed text.
        /// </summary>
        ShortPosition Position { get; }

        /// <summary>
        /// Position in the file on disk; differs from <see cref="Position"/> where the parsed text
        /// was mapped from another file (e.g. a template).
        /// </summary>
        ShortPosition PositionInFile { get; }

        /// <summary>
        /// The name of the node in the file on disk.
        /// </summary>
        PositionRange RangeInFile { get; }

        /// <summary>
        /// The node has no file and its code is generated.
        /// </summary>
        bool IsPseudoCode();

        /// <summary>
        /// The node has no file; gets the generated code and the position of the node in it.
        /// </summary>
        bool IsPseudoCode(out string code, out int line, out int col);
    }

    /// <summary>
    /// Node that knows where it is declared.
    /// </summary>
    public interface INodeWithSpan : INode
    {
        /// <summary>
        /// Where the node is declared, or <c>null</c>.
        /// </summary>
        INodeSpan NodeSpan { get; }
    }

    /// <summary>
    /// Node that has a fully qualified name. It adds no member to <see cref="ITableWithQualifiedName"/>,
    /// so nodes that are both (functions, constants) have one <c>QualifiedName</c>.
    /// </summary>
    public interface INodeWithQualifiedName : INode, ITableWithQualifiedName
    {
    }

    /// <summary>
    /// Declarations of a project or a library.
    /// </summary>
    public interface INodesCollection : ITables
    {
        IEnumerable<ITypeNode> Types { get; }

        IEnumerable<IFunctionNode> Functions { get; }

        IEnumerable<IConstantNode> Constants { get; }

        IEnumerable<IVariableNode> GlobalVars { get; }
    }

    /// <summary>
    /// Declaration of a class, interface, trait or enum.
    /// </summary>
    public interface ITypeNode : INode, IHasName, ITableType, ITableWithQualifiedName, ITableWithTypeArguments, ITypeContext, INodeWithQualifiedName
    {
        /// <summary>
        /// <summary>
        /// Not an interface, trait nor enum.
        /// </summary>
        bool IsClass { get; }

        /// <summary>
        /// The declared methods.
        /// </summary>
        IEnumerable<IMethodNode> Methods { get; }

        /// <summary>
        /// The declared properties.
        /// </summary>
        IEnumerable<IFieldNode> Fields { get; }

        /// <summary>
        /// The declared class constants and enum cases.
        /// </summary>
        IEnumerable<IConstantNode> Constants { get; }
    }

    /// <summary>
    /// Declaration of a method.
    /// </summary>
    public interface IMethodNode : IFunctionNode, ITableTypeMember
    {
    }

    /// <summary>
    /// Declaration of a variable or a property.
    /// </summary>
    public interface IVariableNode : INode, IHasName, ITableVar
    {
        /// <summary>
        /// The keyword that declares it (<c>var</c>, <c>global</c>, <c>static</c>), or <c>null</c>.
        /// </summary>
        string VariableKeyword { get; }

        /// <summary>
        /// The initial value as code, or <c>null</c>.
        /// </summary>
        string InitialValue { get; }
    }
}
