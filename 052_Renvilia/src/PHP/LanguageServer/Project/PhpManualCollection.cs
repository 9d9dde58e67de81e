using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Manual;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Library;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Provides large tree that acts as reference for functions and classes stored in PHP manual.
    /// </summary>
    class PhpManualCollection
    {
        /// <summary>
        /// Singleton.
        /// </summary>
        public static readonly PhpManualCollection Instance = new PhpManualCollection();

        /// <summary>
        /// Current PHP manual for fallback in response to F1.
        /// </summary>
        struct CacheEntry
        {
            public string Uri;
            public string Code;
            public int Line;
        }
        /// <summary>
        /// Holds only the most recent URI produced by TryGetPhpManualUri, together with its
        /// generated code and line. TryGetNode checks against it before searching.
        /// </summary>
        private static CacheEntry s_cache = default(CacheEntry);

        /// <summary>
        /// Captured when the singleton is created, so SetCacheLocation can restore the provider's
        /// original path after it has been changed.
        /// </summary>
        private readonly string _defaultCacheLocation = LibraryNodesProvider.CachePath;

        private LibraryNode[] _refs;
        private string[] _stubs = System.Array.Empty<string>();
        public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;

        public void SetCacheLocation(string location)
        {
            if (!string.IsNullOrWhiteSpace(location) && location.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0)
            {
                // Tabs, spaces and quote characters are trimmed from both ends before the path is
                // made absolute. For example, "\"./cache\" " becomes ./cache, resolved against the
                // current directory. Blank input or input with invalid path characters restores
                // the default instead.
                LibraryNodesProvider.CachePath = System.IO.Path.GetFullPath(location.AsSpan().Trim("\t \"'").ToString());
            }
            else
            {
                LibraryNodesProvider.CachePath = _defaultCacheLocation;
            }
        }

        private void OnReferencesChanged()
        {
            ReferencesChanged?.Invoke(this, new RefrencesChangedEventArgs(null));
        }

        public IReadOnlyList<string> Stubs => _stubs;

        /// <summary>
        /// Forces a rebuild with the same stubs, so the node is fetched again for the provider's
        /// current language id.
        /// </summary>
        public void OnLanguageChanged(string langid)
        {
            // reload environment version
            SetStubs(_stubs, true);
        }

        /// <summary>
        /// Sets list of books to be installed.
        /// </summary>
        public bool SetStubs(IEnumerable<string> enabledStubs, bool force = false)
        {
            var enabled = enabledStubs.ToArray();

            // Skips the rebuild and returns false only when the books equal the current ones, a
            // node already exists and force is off. The first call therefore always builds.
            if (Renvilia.PHP.Syntax.ArrayUtils.Equals<string>(enabled, _stubs) && _refs != null && !force)
            {
                return false; // no change
            }

            _stubs = enabled;

            var nodesProvider = LibraryNodesProvider.Instance;
            // All enabled books are merged into one node, so References holds exactly one element
            // after any call to SetStubs.
            var node = nodesProvider.GetNodeForBooks(enabled, nodesProvider.CurrentLanguageId);
            _refs = new[] { node };

            OnReferencesChanged();

            return true;
        }

        public LibraryNode[] References
        {
            get
            {
                // Empty until SetStubs has run once.
                return _refs ?? EmptyArray<LibraryNode>.Instance;
            }
        }

        /// <summary>
        /// Determines whether given node can give php.net/manual link.
        /// </summary>
        public static bool TryGetPhpManualUri(INode node, out string uri)
        {
            if (node is INodeWithHelp helpnode && node is BaseLibraryNode)
            {
                var helpurl = helpnode.F1HelpUrl;
                if (helpurl != null)
                {
                    uri = "phpmanual://" + helpurl.Replace("http://", "").Replace("https://", "");
                    if (!uri.EndsWith(".php", StringComparison.Ordinal)) uri += ".php";
                    return true;
                }
            }

            uri = null;
            return false;
        }

        /// <summary>
        /// Determines whether given node can give php.net/manual link.
        /// </summary>
        public static bool TryGetPhpManualUri(INode node, out string uri, out int line)
        {
            if (TryGetPhpManualUri(node, out uri))
            {
                // Code is generated now and cached with the URI, so a following TryGetNode for the
                // same URI can skip the search. For variable nodes the cached code is null.
                string code = GenerateCode(node, out line);

                s_cache = new CacheEntry { Uri = uri, Code = code, Line = line };

                return true;
            }

            line = 0;
            return false;
        }

        /// <summary>
        /// Gets the root node of the given library node.
        /// </summary>
        static BaseLibraryNode GetRootNode(BaseLibraryNode node) =>
            (node.Kind & NodeKind.Member) == 0
            ? node
            : ((BaseLibraryNode)node.Scope);

        static string GenerateCode(INode node, out int line)
        {
            line = 0;

            if (node is BaseLibraryNode blibnode)
            {
                if (blibnode is LibraryVariableNode)
                {
                    // skip variable
                    return null;
                }

                using (ListPool<string>.Scoped(out var parts))
                {
                    parts.Add("<?php // generated by https://www.codegen.example/");
                    parts.Add("");

                    // A member is rendered from its containing scope node (see GetRootNode). The
                    // requested node is passed along, and that call advances line from 0. Line
                    // counts the two header lines, since they are part of the output.
                    GetRootNode(blibnode).GenerateCode(parts, blibnode, ref line);

                    // Parts are joined with "\n" on every platform.
                    return string.Join("\n", parts);
                }
            }

            return null;
        }

        /// <summary>
        /// Occours referenced node for given uri.
        /// </summary>
        public bool TryGetNode(string uri, out string code, out int line)
        {
            // A cache hit whose code is null (a variable node) still falls through to a full
            // lookup.
            if (string.Equals(s_cache.Uri, uri, StringComparison.InvariantCultureIgnoreCase))
            {
                code = s_cache.Code;
                line = s_cache.Line;

                if (code != null)
                {
                    return true;
                }
            }

            var node = TryGetNode(uri);
            // A null node from the lookup yields null code and a false result.
            code = GenerateCode(node, out line);

            return code != null;
        }

        static INode LookupNodeByUri(IEnumerable<INode> nodes, string uri)
        {
            if (nodes != null)
            {
                foreach (var item in nodes)
                {
                    if (HasUri(item, uri)) return item;
                }
            }

            return null;
        }

        INode LookupNodeByUri(Func<LibraryNode, IEnumerable<INode>> enumerator, string uri)
        {
            if (enumerator != null)
            {
                foreach (var lib in References)
                {
                    INode node = LookupNodeByUri(enumerator(lib), uri);
                    if (node != null) return node;
                }
            }

            return null;
        }

        static ReadOnlySpan<char> ManualUriPath(ReadOnlySpan<char> uri)
        {
            // strip the scheme ("<scheme>://") if any
            var i = uri.IndexOf("://".AsSpan(), StringComparison.Ordinal);
            if (i >= 0) uri = uri.Slice(i + "://".Length);

            // strip a trailing ".php"
            if (uri.EndsWith(".php".AsSpan(), StringComparison.Ordinal))
            {
                uri = uri.Slice(0, uri.Length - ".php".Length);
            }

            return uri;
        }

        static bool ManualUriEquals(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
        {
            // An empty or null left side never matches, so a node without a help URL is never
            // returned.
            return !a.IsEmpty && ManualUriPath(a).Equals(ManualUriPath(b), StringComparison.InvariantCultureIgnoreCase);
        }

        static bool HasUri(INode n, string uri)
        {
            return n is INodeWithHelp h && ManualUriEquals(h.F1HelpUrl.AsSpan(), uri.AsSpan());
        }

        public INode TryGetNode(string uri)
        {
            // phpmanual://function.iconv
            // phpmanual://function.iconv-mime
            // phpmanual://control-structures.return
            // class.splsubject
            // control-structures.heredoc
            // ref.array

            if (string.IsNullOrEmpty(uri) || !uri.StartsWith("phpmanual://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            uri = uri.Substring("phpmanual://".Length);

            // Handle information message link. Just take 'phpreference' part.
            var index = uri.IndexOf("%0A", StringComparison.OrdinalIgnoreCase);
            // Cuts the URI at a URL-encoded newline. For example, "function.iconv%0Amore text"
            // becomes "function.iconv".
            if (index >= 0)
            {
                uri = uri.Substring(0, index);
            }

            // functions
            if (uri.IndexOf("function.", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                // The category is picked by a substring found anywhere in the path, not by a
                // prefix. Markers are checked in the order function, class, constant, and only the
                // first matching category is searched.
                return LookupNodeByUri(lib => lib.Functions, uri);
            }

            // classes
            if (uri.IndexOf("class.", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return LookupNodeByUri(lib => lib.Types, uri);
            }

            // constant
            if (uri.IndexOf("constant.", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return LookupNodeByUri(lib => lib.Constants, uri);
            }

            // member
            foreach (var lib in References)
            {
                // Reached only when none of those markers occur. The methods, fields and constants
                // of every type in every reference are searched, and the first match wins.
                foreach (var t in lib.Types)
                {
                    var inode = LookupNodeByUri(t.Methods, uri) ??
                        LookupNodeByUri(t.Fields, uri) ??
                        LookupNodeByUri(t.Constants, uri);
                    // If no member matches, the search falls back to every top-level category,
                    // including global and auto-global variables.
                    if (inode != null) return inode;
                }
            }

            // special cases:
            return LookupNodeByUri(lib => lib.Functions, uri) ??
                LookupNodeByUri(lib => lib.Types, uri) ??
                LookupNodeByUri(lib => lib.Constants, uri) ??
                LookupNodeByUri(lib => lib.GlobalVars, uri) ??
                LookupNodeByUri(lib => lib.AutoGlobalVars, uri);
        }

        #region Mapping

        /// <summary>
        /// Maps each function name to the book that lists it, reading every manual book on first
        /// use. A book that fails to load is skipped. If two books list the same name, the later
        /// book wins. With PublicationOnly, concurrent first callers may each build the map, and
        /// the first finished result is kept.
        /// </summary>
        readonly Lazy<Dictionary<QualifiedName, string>> s_functions_ext = new Lazy<Dictionary<QualifiedName, string>>(() =>
        {
            var mapping = new Dictionary<QualifiedName, string>();

            foreach (var book in ManualNodes.GetBookNames())
            {
                try
                {
                    var content = ManualProvider.GetManual(book);

                    foreach (var f in content.Functions)
                    {
                        mapping[QualifiedName.Parse(f.Name, true)] = book;
                    }
                }
                catch
                {

                }
            }

            return mapping;
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Built the same way as the function map, from each book's types.
        /// </summary>
        readonly Lazy<Dictionary<QualifiedName, string>> s_types_ext = new Lazy<Dictionary<QualifiedName, string>>(() =>
        {
            var mapping = new Dictionary<QualifiedName, string>();

            foreach (var book in ManualNodes.GetBookNames())
            {
                try
                {
                    var content = ManualProvider.GetManual(book);

                    foreach (var f in content.Types)
                    {
                        mapping[QualifiedName.Parse(f.Name, true)] = book;
                    }
                }
                catch
                {

                }
            }

            return mapping;
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// The first call builds the map, which reads every manual book.
        /// </summary>
        public bool HasBookWithFunction(QualifiedName fname, out string book)
        {
            return s_functions_ext.Value.TryGetValue(fname, out book);
        }

        public bool HasBookWithType(QualifiedName fname, out string book)
        {
            return s_types_ext.Value.TryGetValue(fname, out book);
        }

        #endregion
    }
}
