/*
 * Placeholder AST node types that carry a span or a reference to a real node: declaration headers,
 * an indexed array value, and the inside of a block statement.
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter.Visitor;

/// <summary>
/// Pairs a required declaration node with a span; the three sealed subclasses add nothing, so only
/// their type tells function, type and method headers apart.
/// </summary>
public abstract class DummyDeclHeader : AstNode
{
    public DummyDeclHeader(AstNode decl, Renvilia.PHP.Text.Span span)
    {
        Decl = decl ?? throw new ArgumentNullException(nameof(decl));
        Span = span;
    }

    public AstNode Decl { get; private set; }
    public Renvilia.PHP.Text.Span Span { get; private set; }
}

public sealed class DummyFunctionDeclHeader : DummyDeclHeader
{
    public DummyFunctionDeclHeader(AstNode decl, Renvilia.PHP.Text.Span span) : base(decl, span) { }
}

public sealed class DummyTypeDeclHeader : DummyDeclHeader
{
    public DummyTypeDeclHeader(AstNode decl, Renvilia.PHP.Text.Span span) : base(decl, span) { }
}

public sealed class DummyMethodDeclHeader : DummyDeclHeader
{
    public DummyMethodDeclHeader(AstNode decl, Renvilia.PHP.Text.Span span) : base(decl, span) { }
}

public class DummyInsideArrayValueWithIndex : AstNode, ITreeNode
{
    readonly Renvilia.PHP.Text.Span _span;
    public DummyInsideArrayValueWithIndex(Renvilia.PHP.Text.Span span)
    {
        _span = span;
    }

    public Renvilia.PHP.Text.Span Span => _span;

    /// <summary>
    /// This node cannot be dispatched through a TreeVisitor; calling VisitMe throws.
    /// </summary>
    public void VisitMe(TreeVisitor visitor)
    {
        throw new NotSupportedException();
    }
}

public class DummyInsideBlockStmt : AstNode
{
    /// <summary>Enclosing original statement.</summary>
    public ILangElement OriginalBlock { get; }
    public DummyInsideBlockStmt(ILangElement originalBlock)
    {
        OriginalBlock = originalBlock ?? throw new ArgumentNullException(nameof(originalBlock));
    }

    /// <summary>
    /// Leaves OriginalBlock null, so readers must not assume it is set.
    /// </summary>
    public DummyInsideBlockStmt() { }
}
