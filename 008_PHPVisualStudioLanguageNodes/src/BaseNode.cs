using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// Base of the code model nodes: a named node nested in the node that declares it.
    /// </summary>
    public abstract class BaseNode : INode, IHasSummary, INodeWithSpan, INodeWithHelp
    {
        /// <summary>
        /// Gets the node this node is declared in (the type of a member, the file of a global declaration), or null.
        /// </summary>
        public BaseNode Scope { get; }

        protected BaseNode(BaseNode scope)
        {
            Scope = scope;
        }

        /// <inheritdoc />
        public abstract string Name { get; }

        /// <inheritdoc />
        public abstract NodeKind Kind { get; }

        /// <summary>
        /// Gets the summary text, or null if there is none.
        /// </summary>
        public virtual string Summary => TryGetSummary(out var summary) ? summary : null;

        /// <inheritdoc />
        public virtual bool TryGetSummary(out string summary)
        {
            summary = null;
            return false;
        }

        /// <summary>
        /// Gets where the node is declared, if known.
        /// </summary>
        public virtual INodeSpan NodeSpan => null;

        /// <summary>
        /// Gets the URL of the node's documentation page, if any.
        /// </summary>
        public virtual string F1HelpUrl => null;

        /// <summary>
        /// Whether the node's name is matched case-sensitively when navigating to it.
        /// </summary>
        public virtual bool IsCaseSensitive => false;

        public override string ToString() => Name;
    }
}
