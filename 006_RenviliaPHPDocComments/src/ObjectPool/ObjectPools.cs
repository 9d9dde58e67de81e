#nullable enable

using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.Text.Snippets;

namespace Renvilia.PHP.DocComments.ObjectPool
{
    /// <summary>
    /// Collection of pools to reuse configured instances of objects.
    /// </summary>
    public static class ObjectPools
    {
        public static readonly PHP.Utilities.ObjectPool<StringBuilder> StringBuilder = new(
            static () => new StringBuilder(),
            static sb => sb.Clear()
        );

        /// <summary>
        /// This is the same pool as ListPool&lt;string&gt;, so lists from either side go back into
        /// one pool.
        /// </summary>
        public static PHP.Utilities.ObjectPool<List<string>> List_String => ListPool<string>.s_Pool;

        /// <summary>
        /// Builders are reset rather than cleared when handed back.
        /// </summary>
        public static readonly PHP.Utilities.ObjectPool<SnippetBuilder> SnippetBuilder = new(
            static () => new SnippetBuilder(),
            static sb => sb.Reset()
        );

        /// <summary>
        /// Gets TexMate snippet from the builder and returns it to the pool.
        /// </summary>
        public static string? GetTexMateSnippetAndFree(this SnippetBuilder? sb)
        {
            if (sb != null)
            {
                // The snippet is built before the builder is freed, because freeing may reset its
                // content. A null builder returns null.
                var snippet = sb.Build().GetTexMateSnippet();
                SnippetBuilder.Free(sb);
                return snippet;
            }
            else
            {
                return null;
            }
        }
    }
}
