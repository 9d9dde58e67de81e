using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Manual
{
    /// <summary>
    /// Keyword nodes of the known PHPDoc tags (<c>@param</c>, <c>@return</c>, ...), as the doc comment parser declares them.
    /// </summary>
    public static class PhpDocNodes
    {
        private static IReadOnlyDictionary<string, IKeywordNode>? s_keywords;

        /// <summary>
        /// The tags by their name with the <c>@</c> prefix (case-insensitive), each with its completion snippet.
        /// </summary>
        public static IReadOnlyDictionary<string, IKeywordNode> PHPDocKeywords
        {
            get
            {
                if (s_keywords == null)
                {
                    var keywords = DocTagsProvider.Catalog.Tags.ToDictionary(
                        tag => "@" + tag.TagName,
                        tag => (IKeywordNode)new CommonKeywordNode("@" + tag.TagName) { Snippet = tag.Snippet },
                        StringComparer.OrdinalIgnoreCase);

                    Interlocked.CompareExchange(ref s_keywords, keywords, null);
                }

                return s_keywords!;
            }
        }
    }
}
