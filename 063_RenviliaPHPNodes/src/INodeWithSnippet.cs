using Renvilia.Text.Snippets;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// A node that completes to a code snippet (a keyword with its usual shape).
    /// </summary>
    public interface INodeWithSnippet
    {
        /// <summary>
        /// The snippet inserted on completion, or <c>null</c> to insert the name only.
        /// </summary>
        SnippetDefinition Snippet { get; }
    }
}
