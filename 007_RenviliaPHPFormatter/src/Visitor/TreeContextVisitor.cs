using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using static Renvilia.PHP.Syntax.Ast.TraitsUse;

namespace Renvilia.PHP.Formatter.Visitor;

public class TreeContext : ITreeContext
{
    readonly GlobalCode _ast;

    /// <summary>
    /// Scopes of statements.
    /// </summary>
    ScopeStack<IAstNode> ITreeContext.Scope => this.Scope;

    /// <summary>
    /// Both LineBreaks and SourceUnit are null when no GlobalCode was given.
    /// </summary>
    public Text.ILineBreaks LineBreaks => _ast?.ContainingSourceUnit?.LineBreaks;

    public global::PHP.VisualStudio.Language.Ast.IPhpSourceUnit SourceUnit => _ast?.ContainingSourceUnit as global::PHP.VisualStudio.Language.Ast.IPhpSourceUnit;

    /// <summary>
    /// Scopes of statements.
    /// </summary>
    public ScopeStack<IAstNode> Scope { get; } = new ScopeStack<IAstNode>();

    public TreeContext(GlobalCode ast = null)
    {
        _ast = ast;
    }

    /// <summary>
    /// Enter a new scope.
    /// </summary>
    /// <param name="node"></param>
    public virtual void EnterScope(IAstNode node)
    {
        Scope.Push(node);
    }

    /// <summary>
    /// Leave last scope.
    /// </summary>
    /// <param name="node"></param>
    public virtual void LeaveScope(IAstNode node)
    {
        // This pops the top scope without comparing it to node. Enter and Leave calls must stay
        // strictly paired and nested.
        var scope = Scope.Pop();
    }
}

/// <summary>
/// Walks the tree and handles scope and declaration collection.
/// </summary>
public class TreeContextVisitor : TreeVisitor
{
    /// <summary>
    /// Enters the scope on construction and leaves it on Dispose, so a using block keeps the stack
    /// balanced even when visiting throws.
    /// </summary>
    internal struct ScopeHelper : IDisposable
    {
        readonly TreeContextVisitor _visitor;
        readonly IAstNode _node;
        public ScopeHelper(TreeContextVisitor visitor, IAstNode scope)
        {
            _visitor = visitor;
            // A null scope throws before anything is pushed, so Dispose never pops a scope that
            // was not entered.
            _node = scope ?? throw new ArgumentNullException(nameof(scope));

            // enter scope
            visitor.Context.EnterScope(scope);
        }

        public void Dispose()
        {
            // leave scope
            _visitor?.Context.LeaveScope(_node);
        }
    }

    /// <summary>
    /// Helper to keep track of current scope in visitor.
    /// </summary>
    protected TreeContext Context { get; private set; }

    /// <summary>
    /// Determines whether given element produces new scope (e.g. block statement, lamda expression, ...).
    /// </summary>
    protected virtual bool IsScopeElement(ILangElement element) => element is IStatement ||
        element is GlobalCode ||
        element is TraitAdaptation ||
        element is MethodDecl ||
        element is LambdaFunctionExpr || element is CatchItem || element is FieldDeclList || element is FinallyItem || element is MatchArm;

    public TreeContextVisitor(TreeContext context)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// The scope is pushed before the children are visited, so while they are visited the element
    /// itself is Scope[0].
    /// </summary>
    public override void VisitElement(ILangElement element)
    {
        if (IsScopeElement(element))
        {
            using var _ = new ScopeHelper(this, element);
            base.VisitElement(element);
        }
        else
        {
            base.VisitElement(element);
        }
    }

    /// <summary>
    /// Each ConditionalStmt gets its own scope entry whether or not IsScopeElement matches it.
    /// </summary>
    public override void VisitConditionalStmt(ConditionalStmt x)
    {
        using var _ = new ScopeHelper(this, x);
        base.VisitConditionalStmt(x);
    }
}
