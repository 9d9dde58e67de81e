/*
 * Supplies snippet definitions for PHPDoc tags, checking a few built-in snippets before the shared
 * doc-tag catalog.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Text.Collections;
using Renvilia.Text.Snippets;
using System;

namespace Renvilia.PHP.LanguageServer.Utils
{
    static class PHPDocTagsHelper
    {
        static readonly StringDictionary<string> s_snippets = new StringDictionary<string>
        {
            { "author", StringComparison.OrdinalIgnoreCase, "@author ${1:" + Environment.UserName + "} <${2:email}>" },
            { "copyright", StringComparison.OrdinalIgnoreCase, $"@copyright ${{1:{DateTime.UtcNow.Year}}} ${{2:{Environment.UserName}}}" },
            { "source", StringComparison.OrdinalIgnoreCase, "@source ${1:location} ${2:description}" },
        };

        /// <summary>
        /// Built-in entries take precedence over catalog snippets with the same tag name.
        /// </summary>
        public static bool TryGetTagSnippet(ReadOnlySpan<char> tag, out SnippetDefinition snippet)
        {
            if (s_snippets.TryGetValue(tag, out var snippetText))
            {
                snippet = SnippetDefinition.FromTexMate(snippetText);
                return true;
            }

            return DocTagsProvider.Catalog.TryGetTagSnippet(in tag, out snippet);
        }
    }
}
