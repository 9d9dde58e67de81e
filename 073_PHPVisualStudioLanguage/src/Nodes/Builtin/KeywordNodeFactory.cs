using System;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.CodeSnippets;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// A PHPDoc tag keyword (<c>@param</c>, ...) with its summary.
    /// </summary>
    internal abstract class BasePhpDocKeywordNode : KeywordNode
    {
        readonly string _summary;

        protected BasePhpDocKeywordNode(string name, string summary)
            : base(null)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _summary = summary;
        }

        public override string Name { get; }

        public override NodeKind Kind => NodeKind.Keyword | NodeKind.DocTag;

        public override bool TryGetSummary(out string summary) => (summary = _summary) != null;
    }

    /// <summary>
    /// A keyword that a code snippet of the IDE offers: its summary is the snippet's description and its help is the snippet's help URL.
    /// </summary>
    internal sealed class SnippetKeywordNode : CommonKeywordNode
    {
        readonly VsExpansion _expansion;
        readonly KeywordNode _keyword;

        public SnippetKeywordNode(VsExpansion expansion, KeywordNode keyword)
            : base(keyword?.Name ?? expansion.shortcut, (keyword as CommonKeywordNode)?.IsApplicablePredicate)
        {
            _expansion = expansion;
            _keyword = keyword;
            if (keyword is CommonKeywordNode common)
            {
                Snippet = common.Snippet;
            }
        }

        public override bool TryGetSummary(out string summary)
        {
            if (_keyword != null && _keyword.TryGetSummary(out summary))
            {
                return true;
            }

            summary = _expansion.description;
            return !string.IsNullOrEmpty(summary);
        }

        public override string F1HelpUrl => _expansion.GetHelpUrl() ?? _keyword?.F1HelpUrl;
    }

    /// <summary>
    /// Creates the keyword nodes of the editor from the built-in keywords and the IDE's PHP code snippets.
    /// </summary>
    internal static class KeywordNodeFactory
    {
        /// <summary>A keyword of a user snippet.</summary>
        public static readonly Func<VsExpansion, KeywordNode> s_factory = expansion => new SnippetKeywordNode(expansion, null);

        /// <summary>A PHPDoc tag of a user snippet.</summary>
        public static readonly Func<VsExpansion, PhpDocKeywordNode> s_phpdoc_factory = expansion => new PhpDocKeywordNode(expansion);

        /// <summary>
        /// The built-in <paramref name="keywords"/>; a keyword for which a snippet exists takes the snippet's help and description.
        /// </summary>
        public static KeywordNode[] CreateKeywords(KeywordNode[] keywords)
        {
            var snippets = SnippetsEnumerator.GetPhpSnippets();
            return keywords
                .Select(keyword => snippets.TryGetExpansion(keyword.Name, out var expansion) ? new SnippetKeywordNode(expansion, keyword) : keyword)
                .ToArray();
        }
    }
}
