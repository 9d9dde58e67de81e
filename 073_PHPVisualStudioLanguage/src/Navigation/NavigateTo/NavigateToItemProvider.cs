using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Microsoft.VisualStudio.Language.NavigateTo.Interfaces;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.PatternMatching;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Navigation.NavigateTo
{
    /// <summary>
    /// Provides PHP NavigateTo elements.
    /// </summary>
	/// <seealso cref="INodesCollection"/>
    internal sealed class NavigateToItemProvider : INavigateToItemProvider, IDisposable
    {
        #region Fields

        /// <summary>
        /// Replaced on every StartSearch, so StopSearch only cancels the search started most
        /// recently.
        /// </summary>
        private CancellationTokenSource _cancellationSource;

        #endregion

        #region Properties

        public string LanguageName { get { return "Phalanger"; } }

        private System.Threading.CancellationToken CancellationToken { get { return _cancellationSource.Token; } }

        #endregion

        #region Construction/Destruction

        internal NavigateToItemProvider()
        {
            _cancellationSource = new CancellationTokenSource();
        }

        #endregion

        #region INavigateToItemProvider Members

        /// <summary>
        /// Starts a new search
        /// </summary>
        /// <param name="callback">Where to report found items to</param>
        /// <param name="searchValue">The patter to search for</param>
        void INavigateToItemProvider.StartSearch(INavigateToCallback callback, string searchValue)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            // A fresh source per search, because a source that was already cancelled would end the
            // new search at once.
            _cancellationSource = new CancellationTokenSource();

            // The search runs synchronously on the caller's thread, so Done is reported only after
            // every project has been visited or the search was cancelled.
            SearchImpl(callback, callback.Options, searchValue, _cancellationSource.Token);
            callback.Done();
        }

        /// <summary>
        /// Tries to stop the current search.
        /// </summary>
        void INavigateToItemProvider.StopSearch()
        {
            // Only sets the flag; the search loops check it between projects and between items and
            // return early.
            _cancellationSource.Cancel();
        }

        #endregion

        #region IDisposable implementation

        void IDisposable.Dispose()
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Main search implementation
        /// </summary>
        /// <param name="callback">Where to report found items to</param>
        /// <param name="options">Search options</param>
        /// <param name="searchValue">Search expression, may be prefixed with "tcmxfp" specifying the wanted element type</param>
        /// <param name="cancellation">Cancellation token</param>
        private void SearchImpl(INavigateToCallback callback, INavigateToOptions options, string searchValue, CancellationToken cancellation)
        {
            // No search term - no search results
            if (string.IsNullOrEmpty(searchValue))
                return;

            var hideExternalItems = options.HideExternalItems;

            // NodeKind to search for
            var includeKind = NodeKind.AnyMask;

            // If the name contains a "::", the left hand part of it is the
            // containing class or interface name. We only want to search for matching
            // methods/fields/constants in that class or interface.
            string memberOf = null;
            
            // Optional prefix to the search value that identify the wanted element
            if (searchValue.Length > 2 && (searchValue[1] == ' ' || searchValue[1] == ':'))
            {
                // A one-letter prefix followed by a space or colon selects the element kind, e.g.
                // "t:Foo" searches types for "Foo".
                bool searchForNodeKind = true;
                switch (searchValue[0])
                {
                    case 't':
                        includeKind = NodeKind.Type;
                        break;
                    case 'c':
                        includeKind = NodeKind.Constant;
                        break;
                    case 'm':
                        includeKind = NodeKind.Method | NodeKind.Field | NodeKind.Constant;
                        // An empty memberOf matches every type name, so "m Foo" searches the
                        // members of all types and skips the top-level lists.
                        memberOf = "";
                        break;
                    case 'x':
                        includeKind = NodeKind.None;
                        break;
                    case 'f':
                        includeKind = NodeKind.None;
                        break;
                    case 'p':
                        includeKind = NodeKind.Field | NodeKind.Property;
                        break;
                    case '#':
                        // '#' keeps NodeKind.AnyMask but still strips the two-character prefix.
                        break;
                    default:
                        // Any other first letter is not a prefix, so "ab cd" stays whole and both
                        // words are searched.
                        searchForNodeKind = false;
                        break;
                }
                if (searchForNodeKind)
                {
                    // Drops the letter and its separator, e.g. "c:MAX" becomes "MAX".
                    searchValue = searchValue.Substring(2);
                }
            }
            else if (searchValue[0] == '$')
            {
                // A leading '$' searches variables and properties; the '$' is removed, because
                // names are matched without it.
                includeKind = NodeKind.Property | NodeKind.Variable;
                searchValue = searchValue.Substring(1);
            }

            // PHP access operator (::), i.e. when searching for members of a specific type
            var doubleColonIndex = searchValue.IndexOf("::", StringComparison.Ordinal);
            if (doubleColonIndex >= 0)
            {
                // Narrows the chosen kinds to members; with the default All the result still has
                // the Property bit, which the member searches require.
                includeKind &= NodeKind.Method | NodeKind.Field | NodeKind.Constant;
                // "Foo::bar" gives memberOf "Foo" and searches for "bar"; "::bar" gives an empty
                // memberOf, which matches every type.
                memberOf = searchValue.Substring(0, doubleColonIndex).Trim();
                searchValue = searchValue.Substring(doubleColonIndex + "::".Length);
            }

            // Search values are case sensitive if there's at least one uppercase character in them
            var caseSensitive = searchValue.Any(c => char.IsUpper(c));

            // Split by spaces to search for multiple occurrences in any order
            // (e.g. when searching "AB CD EF", everything that contains all those three strings will be found)
            var searchValues = searchValue.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Get all PHP projects in this solution
            // be sure to have both, pointers to real objects and the references are properly resolved
            HashSet<IReference> allProjects = new HashSet<IReference>();
            // References of every project are merged into one set so that a library shared by
            // several projects is searched only once.
            foreach (var project in SolutionHierarchy.GetInstance().Projects)
                allProjects.UnionWith(NodeHelpers.EnumerateReferences(project.Value));

            // analyze collection in each project
            int iProgress = 0;
            foreach (var project in allProjects)
            {
                if (project != null)
                {
                    // An uppercase letter anywhere switches to ordinal case-sensitive matching;
                    // otherwise case is ignored.
                    SearchImpl(callback, hideExternalItems, memberOf, searchValues, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase, includeKind, project, cancellation);
                }

                if (cancellation.IsCancellationRequested)
                    return;
                // Progress counts set entries, null entries included, so it ends at the total.
                callback.ReportProgress(++iProgress, allProjects.Count);
            }
        }

		/// <summary>
		/// Main search implementation
		/// </summary>
		/// <param name="callback">Where to report found items to</param>
		/// <param name="hideExternalItems">Where to search external libraries</param>
		/// <param name="memberOfOnly">If non-null only colltects items members of given class or interface</param>
		/// <param name="searchValues">Search expression</param>
		/// <param name="comparison"></param>
		/// <param name="kind">Kind of elements to search for</param>
		/// <param name="project">Project (AST or manifest) to search in</param>
		/// <param name="cancellation">Cancellation token</param>
		private void SearchImpl(INavigateToCallback callback, bool hideExternalItems, string memberOfOnly, string[] searchValues, StringComparison comparison, NodeKind kind, IReference project, CancellationToken cancellation)
        {
            // Checked again for each project, because StopSearch can run while the previous
            // project is being searched.
            if (cancellation.IsCancellationRequested)
                return;

            IEnumerable<ITypeNode> types = project.Types;
            if (memberOfOnly != null)
            {
                // Search in the class/interface with a matching name for matching class members
                types = types.Where(t => t.Name.IndexOf(memberOfOnly, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // With a member filter only class members are listed, never top-level constants,
            // functions or types.
            if (memberOfOnly == null)
            {
                if ((kind & NodeKind.Constant) == NodeKind.Constant)
                    SearchList(project.Constants, c => "Constant", callback, hideExternalItems, searchValues, comparison, cancellation);
				
                if ((kind & NodeKind.Method) == NodeKind.Method)
                    SearchList(project.Functions, _ => "Method", callback, hideExternalItems, searchValues, comparison, cancellation);

                if ((kind & NodeKind.Type) == NodeKind.Type)
                    SearchList(project.Types, t => t.IsInterface ? "Interface" : t.IsEnum ? "Enum" : "Class", callback, hideExternalItems, searchValues, comparison, cancellation);
            }

            // The member lists require the Property bit as well as their own, so the 'm' prefix
            // alone lists no members, while a "::" search with the default kinds does.
            if ((kind & (NodeKind.Method | NodeKind.Property)) == (NodeKind.Method | NodeKind.Property))
                SearchList(types.SelectMany(c => c.Methods), _ => "Method", callback, hideExternalItems, searchValues, comparison, cancellation);

            if ((kind & (NodeKind.Constant | NodeKind.Property)) == (NodeKind.Constant | NodeKind.Property))
                SearchList(types.SelectMany(c => c.Constants), c => "Constant", callback, hideExternalItems, searchValues, comparison, cancellation);

            if ((kind & (NodeKind.Field | NodeKind.Property)) == (NodeKind.Field | NodeKind.Property))
                SearchList(types.SelectMany(c => c.Fields), _ => "Field", callback, hideExternalItems, searchValues, comparison, cancellation);
        }

        /// <summary>
        /// Searches a single compound (list) element for matching children.
        /// </summary>
        /// <param name="items">The list of children.</param>
        /// <param name="kindFunc">Returns the <see cref="NavigateToItemKind"/> for a child.</param>
        /// <param name="callback">The callback to report found items to.</param>
        /// <param name="hideExternalItems">Don't display symbols without useful position (e.g. symbols in external libraries).</param>
        /// <param name="searchValues">The array of search values to match. All of them must match (but not necessarily in order).</param>
        /// <param name="comparison">String comparison type for <paramref name="searchValues"/>.</param>
        /// <param name="cancellation">The token that may be used to cancel this search operation.</param>
        private void SearchList<T>(IEnumerable<T> items, Func<T, string> kindFunc, INavigateToCallback callback, bool hideExternalItems, string[] searchValues, StringComparison comparison, CancellationToken cancellation)
			where T : INode
        {
            if (items == null)
                return;

            foreach (var item in items)
            {
                // Checked per item so that a large project can be cancelled while it is being
                // searched.
                if (cancellation.IsCancellationRequested)
                    return;

                // Items without a span or without any match are skipped; every search value must
                // occur somewhere in the name.
                if (item is INodeWithSpan node && IsMatch(((IHasName)item).Name, searchValues, comparison))
                {
                    // Pseudo-code spans have no real source position, so they are hidden when
                    // external items are hidden.
                    if (hideExternalItems && node.NodeSpan.IsPseudoCode())
                        continue;

                    // The node itself is kept as the tag; the display factory casts it back to
                    // INodeWithSpan.
                    var navigateToItem = new NavigateToItem(((IHasName)item).Name, kindFunc(item), LanguageName, null, item, new PatternMatch(PatternMatchKind.Fuzzy, false, false), NavigateToItemProviderFactory.NavigateToItemDisplayFactory);
                    callback.AddItem(navigateToItem);
                }
            }
        }

        /// <summary>
        /// Simplified string matching on all given strings.
        /// </summary>
        /// <param name="label">The string to compare.</param>
        /// <param name="searchValues">The array of string to match all.</param>
        /// <param name="comparison">String comparison to be used.</param>
        /// <returns></returns>
        private static bool IsMatch(string label, string[] searchValues, StringComparison comparison)
        {
            for (int i = 0; i < searchValues.Length; i++)
            {
                // Substring test in any order, e.g. "Get User" matches "getCurrentUser" without
                // case sensitivity.
                if (label.IndexOf(searchValues[i], comparison) == -1)
                    return false;
            }

            // An empty array matches every label, which happens when the search text is only
            // spaces.
            return true;
        }

        #endregion
    }
}
