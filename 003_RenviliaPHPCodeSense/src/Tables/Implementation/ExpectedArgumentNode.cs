namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Syntax;
    using Renvilia.PHP.Text;
    using System.Diagnostics;

    /// <summary>
    /// Node representing a single argument expected at the current position - or a number of arguments.
    /// </summary>
    [DebuggerDisplay("{Replacement,nq}")]
    public sealed class ExpectedArgumentNode : INode, IHasName, INodeWithSpan, INodeWithCompletionText, INodeWithSnippet
    {
        /// <summary>
        /// One stored string backs both Name and Replacement, so the displayed label and the
        /// inserted text never differ.
        /// </summary>
        readonly string _value;

        /// <summary>
        /// The value is stored as given; no null or empty check is made here.
        /// </summary>
        public ExpectedArgumentNode(string value)
        {
            _value = value;
        }

        /// <inheritdoc />
        public string Name => _value;

        /// <inheritdoc />
        public string Summary { get; set; }

        /// <summary>
        /// What kind of value is expected (shown as the detail of the completion item); <c>null</c> when not known.
        /// </summary>
        public string Category { get; set; }

        /// <inheritdoc />
        public NodeKind Kind => NodeKind.Expression;

        /// <summary>
        /// Empty node span or <c>null</c>.
        /// </summary>
        public INodeSpan NodeSpan { get; set; }

        /// <inheritdoc />
        public string Replacement => _value;

        /// <inheritdoc />
        public Renvilia.Text.Snippets.SnippetDefinition Snippet { get; set; }

        /// <inheritdoc />
        public Span ReplacementSpan => Span.Invalid;
    }
}
