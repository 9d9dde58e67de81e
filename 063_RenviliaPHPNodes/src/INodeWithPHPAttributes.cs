using System.Collections.Generic;

namespace Renvilia.PHP.Nodes;

/// <summary>
/// Node that carries PHP attribute groups alongside its name; the list is read-only to consumers.
/// </summary>
public interface INodeWithPHPAttributes : INode, IHasName
{
    IReadOnlyList<Syntax.Ast.IAttributeGroup> PHPAttributes { get; }
}
