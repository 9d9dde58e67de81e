using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using System;
using System.Collections.Generic;
using System.Linq;

using VSTREETOOLTIPTYPE = Microsoft.VisualStudio.Shell.Interop.VSTREETOOLTIPTYPE;
using VSTREETEXTOPTIONS = Microsoft.VisualStudio.Shell.Interop.VSTREETEXTOPTIONS;

namespace PHP.VisualStudio.Language.Navigation
{
	/// <summary>
	/// Implements object browser list that contains all project symbols
	/// that match specified conditions.
	/// </summary>
	class ProjectContentList : BaseList, IProjectEvents
	{
		protected readonly ProjectHierarchy/*!*/project;
		protected readonly _LIB_LISTTYPE/*!*/listType;
		protected readonly string/*!*/nsPrefix;
		protected const string GlobalNamespaceNodeLabel = "{Global Namespace}";

		/// <summary>
		/// List of symbols being displayed.
		/// </summary>
		protected INode[]/*!*/_nodes;
		ProjectContentList[]/*!*/_nsNodes;
		ProjectContentList[]/*!*/_classNodes;
		NodeList[]/*!*/_memberNodes;

		/// <summary>
		/// This instance is a dummy one?
		/// </summary>
		protected bool IsRootNode { get { return nsPrefix == null; } }

		/// <summary>
		/// Is global namespace?
		/// </summary>
		protected bool IsGlobalNamespace { get { return string.IsNullOrEmpty(nsPrefix); } }

		/// <summary>
		/// Determines whether a symbol with the label specified can be displayed
		/// in the specified namespace.
		/// </summary>
		/// <param name="label">Symbol label.</param>
		/// <param name="nsPrefix">Namespace the symbol can be displayed in. <c>null</c> allows only symbols without a namespace.</param>
		static bool AllowSymbolInNamespace(string/*!*/label, string nsPrefix)
		{
			// With a prefix, the label must start with it and contain no further separator, so
			// only direct children match. For the prefix "A\", "A\Foo" passes and "A\B\Foo" does
			// not.
			if (nsPrefix == null)
				return label.IndexOf('\\') == -1;
			else
				return label.StartsWith(nsPrefix) && label.IndexOf('\\', nsPrefix.Length) == -1;
		}
		private bool AllowSymbolInNamespace(string/*!*/label) { return AllowSymbolInNamespace(label, this.nsPrefix); }

		/// <summary>
		/// Discards all cached lists and fetches a new version
		/// of symbols that will be displayed.
		/// </summary>
		private void UpdateList()
		{
			lock (this)
			{
				_nodes = null;
				_nsNodes = _classNodes = null;
				_memberNodes = null;
				++_updateCounter;
			}
		}

		/// <summary>
		/// Empties lists.
		/// </summary>
		private void InitializeEmpty()
		{
			lock (this)
			{
				this._nodes = NodeHelpers.EmptyNodes;
				this._nsNodes = EmptyArray<ProjectContentList>.Instance;
				this._classNodes = EmptyArray<ProjectContentList>.Instance;
				this._memberNodes = EmptyArray<NodeList>.Instance;
			}
		}

		/// <summary>
		/// Ensures that <see cref="_nodes"/> contains obtained symbols.
		/// </summary>
		void EnsureInitialized()
		{
			// Double-checked: the unlocked test keeps the common path lock-free, and the locked
			// test stops two threads from both building the lists.
			if (this._nodes == null)
			{
				lock (this)
				{
					if (this._nodes == null)
					{
						IEnumerable<INode> newnodes;

						switch (listType)
						{
							case _LIB_LISTTYPE.LLT_CLASSES:
								// The root instance has no namespace to hold types, so its class
								// list stays empty.
								if (IsRootNode)
								{
									InitializeEmpty();
									return;
								}

								newnodes = project.Types;
								break;

							case _LIB_LISTTYPE.LLT_NAMESPACES:
								// A global namespace sublist shows no nested namespaces, because
								// they are all listed at the root.
								if (IsGlobalNamespace && !IsRootNode)
								{
									InitializeEmpty();
									return;
								}

								using (HashSetPool<QualifiedName>.Scoped(out var namespaces))
								{
									foreach (var file in project.Files)
									{
										foreach (var ns in file.Ast.EnumerateNamespaceDecl())
										{
											if (ns.QualifiedName.HasValue)
											{
												var fqn = ns.QualifiedName.QualifiedName;
												// Walks up from the declared namespace, adding each
												// parent until one is already present or the global
												// level is reached. For "A\B\C" this adds "A\B\C",
												// "A\B" and "A", and a later "A\B\D" stops after
												// adding itself because "A\B" is already in the set.
												while (fqn.Namespaces.Length > 0 && namespaces.Add(fqn))
												{
													// Drops the last namespace segment and keeps the
													// name fully qualified, so the next pass tests the
													// parent namespace.
													fqn = new QualifiedName(Name.EmptyBaseName, fqn.Namespaces.TakeArray(0, fqn.Namespaces.Length - 1), fullyQualified: true);
												}
											}
										}
									}

									newnodes = namespaces.Select(fqn => new NamespaceNode(fqn.NamespacePhpName, (GlobalCodeNode)null));
									newnodes = newnodes.ToList();
								}
								break;

							default:
								InitializeEmpty();
								return;
						}

						var array = newnodes
							.Where(x => AllowSymbolInNamespace(((IHasName)x).Name))
							.ToArray();

						Array.Sort(array, NodeComparer.Singleton);

						// enumerate global code items, in case user writes anonymous namespace
						if (IsRootNode && listType == _LIB_LISTTYPE.LLT_NAMESPACES)
						{
							// The root namespace list always starts with this entry, which comes
							// before the sorted namespaces. FindNamespaceNode depends on this
							// order: it resolves the global namespace to index 0 and starts
							// searching the root at index 1.
							var anonymousns = new NamespaceNode(GlobalNamespaceNodeLabel, (GlobalCodeNode)null);
							array = ArrayUtils.Concat<INode>(new INode[] { anonymousns }, array);
						}

						var n = array.Length;

						// Child lists start empty and are created lazily by GetList. Each slot
						// lines up with the item at the same index in _nodes.
						_nsNodes = new ProjectContentList[n];
						_classNodes = new ProjectContentList[n];
						this._memberNodes = new NodeList[n];

						// Only fills _nodes if it is still null. The child arrays above are sized
						// from the same array, so their indexes match _nodes.
						System.Threading.Interlocked.CompareExchange(ref _nodes, array, null);
					}
				}
			}
		}

		public ProjectContentList(ProjectHierarchy/*!*/project, _LIB_LISTTYPE listType, string nsPrefix) : base(_LIB_LISTTYPE.LLT_NAMESPACES | _LIB_LISTTYPE.LLT_CLASSES | _LIB_LISTTYPE.LLT_MEMBERS)
		{
			this.project = project;
			this.listType = listType;
			this.nsPrefix = nsPrefix;
			this._nodes = null;
		}

		protected override bool IsExpandable(int index)
		{
			// types are not expandable

			if (GetItem(index) is ITypeNode)
				return false;

			// there can be namespaces defined in the nsNodes and classNodes lists

			if (_nsNodes == null || _classNodes == null)
				return true;
			// While a child list has not been built, the item is reported as expandable, since its
			// contents are not known yet.
			if (_nsNodes[index] == null || _nsNodes[index]._nsNodes == null)
				return true;
			if (_classNodes[index] == null || _classNodes[index]._nsNodes == null)
				return true;

			// An item can be expanded when either its namespace child list or its class child list
			// contains nested namespaces.
			return _nsNodes[index]._nsNodes.Length + _classNodes[index]._nsNodes.Length > 0;
		}

		protected override int GetItemsCount()
		{
			EnsureInitialized();
			return _nodes.Length;
		}

		protected override string GetItemLabel(int index)
		{
			var label = GetItem(index).Name;

			// Labels are shown relative to the enclosing namespace. With the prefix "A\", "A\Foo"
			// is shown as "Foo".
			if (!string.IsNullOrEmpty(nsPrefix))
				return label.Substring(nsPrefix.Length);
			else
				return label;
		}

		protected override string GetItemDescription(int index)
		{
			return GetItem(index).Summary;
		}

		protected override int GetItemGlyph(int index)
		{
			return GlyphFactory.GetGlyph(GetItem(index));
		}

		protected override BaseNode GetItem(int index)
		{
			EnsureInitialized();
			return (BaseNode)_nodes[index];
		}

		protected override uint GetItemCategoryField(int index, LIB_CATEGORY category)
		{
			switch (category)
			{
				case (LIB_CATEGORY)_LIB_CATEGORY2.LC_MEMBERINHERITANCE:
					return 4;

				case LIB_CATEGORY.LC_MEMBERACCESS:
					return 8;

				case LIB_CATEGORY.LC_VISIBILITY:
					return (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;

				case LIB_CATEGORY.LC_LISTTYPE:
					return (uint)(_LIB_LISTTYPE.LLT_NAMESPACES | _LIB_LISTTYPE.LLT_CLASSES | _LIB_LISTTYPE.LLT_MEMBERS);

				default:
					return 0;
			}
		}

		BaseNode[] GetListOfMembers(int index)
		{
			var item = GetItem(index);
			BaseNode[] members;

			if (item is ITypeNode type)
			{
				members = GetClassMembersList(type);
			}
			else
			{
				var ismainns = item.Name == GlobalNamespaceNodeLabel;
				// The trailing separator makes the member filter match only direct members of this
				// namespace. The global entry uses "" so that only unqualified names match.
				var nsname = ismainns ? "" : item.Name + "\\";

				members = project.Files
					.OfType<GlobalCodeNode>()
					.SelectMany(x => x.Functions.ConcatSafe<BaseNode>(x.Constants))
					.Where(x => AllowSymbolInNamespace(x.Name, nsname))
					.ToArray();
			}

			if (members != null)
				Array.Sort<INode>(members, NodeComparer.Singleton);

			return members;
		}

		protected override IVsSimpleObjectList2 GetList(int index, _LIB_LISTTYPE listType)
		{
			var item = GetItem(index);
			var nsNodes = _nsNodes;
			var classNodes = _classNodes;
			var memberNodes = _memberNodes;

			IVsSimpleObjectList2 list = null;

			if (listType == _LIB_LISTTYPE.LLT_MEMBERS)
			{
				var members = memberNodes[index];
				// The member list is built on first request and cached in its slot. UpdateList and
				// OnFileAdded later refresh it in place.
				list = members ?? (memberNodes[index] = new NodeList(GetListOfMembers(index)));
			}
			else if (!(item is ITypeNode))
			{
				var prefix = item.Name == GlobalNamespaceNodeLabel ? "" : item.Name + "\\";

				switch (listType)
				{
					case _LIB_LISTTYPE.LLT_NAMESPACES:
						var nsNode = nsNodes[index];
						list = nsNode ?? (nsNodes[index] = new ProjectContentList(project, listType, prefix));
						break;

					case _LIB_LISTTYPE.LLT_CLASSES:
						var classNode = classNodes[index];
						list = classNode ?? (classNodes[index] = new ProjectContentList(project, listType, prefix));
						break;
				}
			}

			return list;
		}

		public override int GetTextWithOwnership(uint index, VSTREETEXTOPTIONS tto, out string ppszText)
		{
			if (tto == VSTREETEXTOPTIONS.TTO_DEFAULT)
			{
				ppszText = GetItemLabel((int)index);
				return VSConstants.S_OK;
			}
			else
			{
				ppszText = null;
				return VSConstants.S_FALSE;
			}
		}

		public override int GetTipTextWithOwnership(uint index, VSTREETOOLTIPTYPE eTipType, out string ppszText)
		{
			ppszText = GetItem((int)index).Summary;

			return VSConstants.S_OK; // shows tooltip or no tooltip automatically
		}

		public override int FillDescription2(uint index, uint grfOptions, IVsObjectBrowserDescription3 pobDesc)
		{
			return NodeList.FillDescription2(GetItem((int)index), grfOptions, pobDesc);
		}

		/// <summary>
		/// Called at loading of the project, before its source files are added
		/// to the symbol cache.
		/// </summary>
		public void OnProjectAdded(ProjectHierarchy project)
		{
		}

		/// <summary>
		/// Called when the project is being removed.
		/// </summary>
		public void OnProjectRemoved(ProjectHierarchy project)
		{
		}

		/// <summary>
		/// Called when a file is about to be removed from the project or the project
		/// is removed completely.
		/// </summary>
		/// <param name="project">The project.</param>
		/// <param name="fname">File name of the file that is being removed.</param>
		public void OnFileRemoved(ProjectHierarchy project, string fname)
		{
			var nodes = this._nodes;
			if (nodes != null)
			{
				for (int i = 0; i < nodes.Length; i++)
				{
					var astNode = nodes[i] as BaseAstNode;
					// Namespace nodes are skipped because a namespace can be declared across
					// several files. Any other node from the removed file makes the whole list
					// rebuild.
					if (astNode is object && astNode.GetType() != typeof(NamespaceNode) &&
						string.Equals(astNode.FileName, fname, StringComparison.OrdinalIgnoreCase))
					{
						UpdateList();
						return;
					}
				}
			}

			// discard lists of nodes whose items derive from the namespace node discarded

			var membernodes = this._memberNodes;
			if (membernodes != null)
			{
				for (int i = 0; i < membernodes.Length; i++)
				{
					var members = membernodes[i];
					if (members is object && members.IsSymbolsInitialized)
					{
						foreach (var node in members.Nodes)
						{
							var astNode = (BaseAstNode)node;
							if (astNode is object && string.Equals(astNode.FileName, fname, StringComparison.OrdinalIgnoreCase))
							{
								// Only this member list is refreshed, and the rest of the cached
								// tree is kept.
								members.UpdateList(() => GetListOfMembers(i));
								break;
							}
						}
					}
				}
			}

			// notify sublists

			OnFileRemoved(_nsNodes, project, fname);
			OnFileRemoved(_classNodes, project, fname);
		}

		static void OnFileRemoved<T>(T[] array, ProjectHierarchy project, string fname) where T : IProjectEvents
		{
			if (array != null)
			{
				for (int i = 0; i < array.Length; i++)
				{
					var item = array[i];
					if (item is object)
						item.OnFileRemoved(project, fname);
				}
			}
		}

		/// <summary>
		/// Merges symbols of the added source file into the lists.
		/// </summary>
		/// <param name="project"></param>
		/// <param name="ast"></param>
		public void OnFileAdded(ProjectHierarchy project, IFileInfo ast)
		{
			if (this._nodes == null)
				return;

			// The file's symbols are grouped by namespace so that each group is merged into the
			// list for that namespace.
			var namedItems = ast.Types.AsEnumerable<INode>().ConcatSafe(ast.Functions).ConcatSafe(ast.Constants);

			foreach (var items in namedItems.GroupBy(NamespaceHelpers.GetNamespaceName))
			{
				var ns = items.Key;

				ProjectContentList list;
				int nsindex;

				FindNamespaceNode(ns, out list, out nsindex);

				if (list is object)
				{
					if (nsindex >= 0)
					{
						// merge symbols directly into the lists in this instance

						var symbols = items;
						var classNodes = list._classNodes;
						var memberNodes = list._memberNodes;

						if (classNodes is object)
						{
							var classesList = classNodes[nsindex];

							if (classesList is object && classesList._nodes is object)
							{
								var target = classesList._nodes;

								foreach (var node in symbols.Where(x => (x.Kind & (NodeKind.Member)) != 0))
								{
									int memberindex;

									if (MergeSymbol(target, node, ast, out memberindex))
									{
										if (classesList._memberNodes is object && classesList._memberNodes[memberindex] is object)
											classesList._memberNodes[memberindex].UpdateList(() => classesList.GetListOfMembers(memberindex));
									}
									else
									{
										// could not merge symbols, rebuild lists

										classesList.UpdateList();
										// After a rebuild the target array is stale, so the merge
										// stops for this group.
										break;
									}
								}
							}
						}

						if (memberNodes is object)
						{
							var members = memberNodes[nsindex];

							if (members is object && members.IsSymbolsInitialized)
							{
								foreach (var node in symbols.Where(x => (x.Kind & (NodeKind.Function | NodeKind.Constant)) != 0))
								{
									var target = members.Nodes;

									if (!MergeSymbol(target, node, ast, out var _))
									{
										// could not merge symbols, rebuild lists

										members.UpdateList(() => list.GetListOfMembers(nsindex));
										break;
									}
								}
							}
						}
					}
					else
					{
						// discard lists of nodes with namespaces that are unknown to this instance

						list.UpdateList();

						// If the new namespace belongs directly to this instance, its lists were
						// just discarded. Removing old symbols from them is then pointless.
						if (list == this)
							return;
					}
				}
			}

			// Runs after merging. This drops nodes that belong to an earlier parse of the same
			// file name and are still present after the merge.
			RemoveOldSymbols(ast);
		}

		static bool MergeSymbol(INode[] list, INode symbol, IFileInfo ast, out int index)
		{
			// ignore nulls

			index = -1;
			// Lists that were never built, or a missing symbol, have nothing to merge. They count
			// as success so that no rebuild is forced.
			if (list == null || symbol == null)
				return true;

			// binary search for the symbol

			index = Array.BinarySearch<INode>(list, symbol, NodeComparer.Singleton);
			// A non-negative result means a node comparing equal already exists, and it is
			// replaced in place. A negative result means the symbol is new; inserting it would
			// break array length and sort order, so the caller rebuilds instead.
			if (index >= 0 && index < list.Length)
			{
				list[index] = symbol;
				return true;
			}
			else
			{
				return false;
			}
		}

		void FindNamespaceNode(string ns, out ProjectContentList list, out int index)
		{
			index = -1;
			list = this;

			// get the global namespace list

			if (string.IsNullOrEmpty(ns))
			{
				// The root list keeps the global namespace entry at index 0, so no search is
				// needed.
				index = 0; // global namespace is the only item in the root item
				return;
			}

			var last = -1;
			var firstindex = 1;

			do
			{
				if (index >= 0)
				{
					// Descends into the child namespace list found on the previous step. If that
					// list was never opened, list becomes null and the caller skips the merge.
					list = list._nsNodes[index];
					if (list is null)
						return;
				}
				
				var nodes = list._nodes;
				if (nodes == null)
				{
					list = null;
					return;
				}

				last = ns.IndexOf('\\', last + 1);
				// Takes the prefix up to the current separator. For "A\B\C" the loop looks up "A",
				// then "A\B", then "A\B\C", descending one namespace list each step.
				var str = last == -1 ? ns : string.Concat(ns.Remove(last));

				// The search starts past the global entry only on the first level, where the root
				// holds it at index 0. Nested lists have no such entry. The comparer matches a
				// node name against a plain string, so nodes must stay sorted by NodeComparer in
				// an order that agrees with ordinal name order.
				index = Array.BinarySearch(nodes, firstindex, nodes.Length - firstindex, str, NsNodesComparer.NsNodesComparerSingleton);
				if (index < 0 || index >= nodes.Length)
					return;

				firstindex = 0; // search whole list next time
			}
			while (last != -1);
		}

		private sealed class NsNodesComparer : System.Collections.IComparer
		{
			public static readonly NsNodesComparer/*!*/NsNodesComparerSingleton = new NsNodesComparer();
			public int Compare(object x, object y) { return string.CompareOrdinal(((BaseNode)x).Name, (string)y); }
		}

		/// <summary>
		/// Builds lists of symbols that include only the symbols that are present.
		/// </summary>
		void RemoveOldSymbols(IFileInfo/*!*/newast)
		{
			var nodes = this._nodes;
			if (nodes == null)
				return;

			// Namespace lists hold synthesized NamespaceNodes, which do not belong to a file. Only
			// type lists are checked against the file.
			if (listType != _LIB_LISTTYPE.LLT_NAMESPACES && HasOldSymbols(nodes, newast))
			{
				// discard lists that have changed

				UpdateList();
				return;
			}

			// notify children lists

			var nsNodes = this._nsNodes;
			var classNodes = this._classNodes;
			var memberNodes = this._memberNodes;

			if (nsNodes != null)
			{
				for (int i = 0; i < nsNodes.Length; i++)
				{
					var list = nsNodes[i];
					if (list is object)
						list.RemoveOldSymbols(newast);
				}
			}

			if (classNodes != null)
			{
				for (int i = 0; i < classNodes.Length; i++)
				{
					var list = classNodes[i];
					if (list is object)
						list.RemoveOldSymbols(newast);
				}
			}

			if (memberNodes != null)
			{
				for (int i = 0; i < memberNodes.Length; i++)
				{
					NodeList members = memberNodes[i];

					if (members is object && members.IsSymbolsInitialized && HasOldSymbols(members.Nodes, newast))
					{
						members.UpdateList(() => GetListOfMembers(i));
					}
				}
			}
		}

		static bool HasOldSymbols(IList<INode>/*!*/list, IFileInfo/*!*/newast)
		{
			if (list != null)
			{
				var filename = newast.FileName;

				foreach (var item in list.OfType<BaseNode>())
				{
					if (item is object)
					{
						// A node counts as old when its root is a different code node that has the
						// same file name as the newly parsed one.
						if (item.GetRoot() is GlobalCodeNode ast && ast != newast && ast?.FileName == filename)
						{
							return true;
						}
					}
				}
			}

			return false;
		}
	}
}
