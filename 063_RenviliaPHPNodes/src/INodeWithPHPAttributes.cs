using System.Collections.Generic;

namespace Renvilia.PHP.Nodes;

/// <summary>
/// Node that carries PHP attribute groups alongside its name; the list is read-only to consumers.
/// </summary>
public interface INodeWithPHPAttributes : INode, IHasName
{
    IReadOnlyList<Syntax.Ast.IAttributeGroup> PHPAttributes { get; }
}

/// <summary>
/// Function node that carries the PHP attribute groups of its parameters.
/// </summary>
public interface INodeWithParameterAttributes
{
    /// <summary>
    /// Gets the attribute groups of the parameter at <paramref name="index"/>; <c>false</c> if it has none.
    /// </summary>
    bool GetParameterAttributes(int index, out IReadOnlyList<Syntax.Ast.IAttributeGroup> attributes);
}
