using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.CodeSnippets;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Manual;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    internal static class BuiltinNodes
    {
        /// <summary>
        /// Lazy loaded array of static PHP keywords.
        /// </summary>
        private static KeywordNode[] _globalKeywords;

        /// <summary>
        /// Lazy loaded array of static PHPDoc keywords.
        /// </summary>
        private static Dictionary<string, PhpDocKeywordNode> s_PHPDocKeywords;

        /// <summary>
        /// User keywords are non-empty shortcuts that do not start with '@' and are not already a
        /// built-in keyword.
        /// </summary>
        private static readonly Func<VsExpansion, bool> s_isUserExpansion = snip => !string.IsNullOrEmpty(snip.shortcut) && snip.shortcut[0] != '@' && !ManualNodes.TryGetKeyword(snip.shortcut, out var _);
        private static readonly Func<VsExpansion, bool> s_isUserPhpDoc = snip => !string.IsNullOrEmpty(snip.shortcut) && snip.shortcut[0] == '@' && !PhpDocNodes.PHPDocKeywords.ContainsKey(snip.shortcut);

        /// <summary>
        /// Array of all global keywords.
        /// </summary>
        public static KeywordNode[] GlobalKeywords
        {
            get
            {
                if (_globalKeywords == null)
                {
                    // Racing threads may each build an array, but only the first one is stored, so
                    // every caller sees the same instance.
                    Interlocked.CompareExchange(ref _globalKeywords, KeywordNodeFactory.CreateKeywords(ManualNodes.GlobalKeywords), null);
                }
                return _globalKeywords;
            }
        }

        /// <summary>
        /// Returns keywords defined by user code snippets
        /// </summary>
        public static IEnumerable<KeywordNode> UserKeywords => SnippetsEnumerator.GetPhpSnippets().Where(s_isUserExpansion).Select(KeywordNodeFactory.s_factory);

        /// <summary>
        /// Dictionary of all PHPDoc keywords.
        /// </summary>
        public static Dictionary<string, PhpDocKeywordNode> PHPDocKeywords
        {
            get
            {
                if (s_PHPDocKeywords == null)
                {
                    // This lazy build has no lock, so concurrent first reads may build it twice.
                    // Duplicate names would make ToDictionary throw.
                    s_PHPDocKeywords = PhpDocNodes.PHPDocKeywords.Values.Select(node => new PhpDocKeywordNode(node)).ToDictionary(node => node.Name);
                }

                return s_PHPDocKeywords;
            }
        }

        /// <summary>
        /// Returns PHPDoc keywords defined by user code snippets
        /// </summary>
        public static IEnumerable<PhpDocKeywordNode> UserPhpDocKeywords => SnippetsEnumerator.GetPhpSnippets().Where(s_isUserPhpDoc).Select(KeywordNodeFactory.s_phpdoc_factory);

        static bool _prefetchCalled = false;

        public static void PreFetch()
        {
            // The flag is not thread-safe, so two racing callers could both queue the work.
            if (!_prefetchCalled) { _prefetchCalled = true; }
            else return;

            ActionQueue.Run(() =>
            {
                // init telemetry so it's ready for us later
                _ = Renvilia.VisualStudio.Shell.Services.Telemetry;
                return;
            });
        }
    }
}
