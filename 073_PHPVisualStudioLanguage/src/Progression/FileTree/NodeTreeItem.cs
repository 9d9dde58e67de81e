/*
 * Tree row for one PHP declaration node, either a type or a constant, field or method under a
 * type. Its text is the node's name and its icon comes from GlyphFactory. For a type node, its
 * children are the instance-filtered constants, fields and methods, which the base collection
 * sorts and diffs. Navigating opens the node's span in the editor.
 */
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Progression.FileTree
{
	/// <summary>
	/// Node in TreeControl.
	/// </summary>
    internal class NodeTreeItem : TreeItem, INavigateToTreeItem
	{
		internal INode Node { get; set; }

		public NodeTreeItem(INode node) 
			: base(null)
		{
			Node = node ?? throw new ArgumentNullException(nameof(node));

			// Computed up front so the expand button appears before any children are built; the
			// children are fetched lazily on the first enumeration.
			HasItems = HasItemsInternal(node);
        }

		public override string Text
		{
			get
			{
				// The cast throws InvalidCastException for a node that does not implement
				// IHasName.
				return ((IHasName)Node).Name;
			}
		}

		public override ImageMoniker IconMoniker
		{
			get
			{
				return GlyphFactory.ImageMoniker(Node);
			}
		}

		private void AddRange<T>(List<TreeItem> list, IEnumerable<T> array) where T : INode
		{
			if (array != null)
			{
				foreach (var item in array)
				{
					list.Add(new NodeTreeItem(item));
				}
			}
		}

		public override void Update(TreeItem source)
		{ 
			if (source is NodeTreeItem nodeItem)
			{
				// When the parent's diff matches an existing row by text, that row takes the
				// re-parsed node. base.Update then recomputes HasItems and rebuilds this row's
				// children from the source row.
				Node = nodeItem.Node;
			}

			base.Update(source);
		}

		protected override void GetItems(TreeItem source, List<TreeItem> list)
		{
			// Only nodes implementing ITypeNodeEx produce children; any other node leaves the list
			// empty.
			if (source is NodeTreeItem { Node: ITypeNodeEx typeNode })
			{
				AddRange(list, typeNode.GetConstants(null, TypeMemberFilter.Instance));
				AddRange(list, typeNode.GetFields(null, TypeMemberFilter.Instance));
				AddRange(list, typeNode.GetMethods(null, TypeMemberFilter.Instance));
			}
		}

		protected override bool HasItemsInternal(TreeItem source)
		{
			return HasItemsInternal((source as NodeTreeItem)?.Node);
		}

		private bool HasItemsInternal(INode node)
		{
			if (node is TypeNode typeNode)
			{
				// The expand button reflects the raw syntax: true when the declaration has at
				// least one method, field list, property or constant list.
				return typeNode.TypeDecl.Members.Any(m => m is Renvilia.PHP.Syntax.Ast.MethodDecl || m is Renvilia.PHP.Syntax.Ast.FieldDeclList || m is Renvilia.PHP.Syntax.Ast.PropertyDecl || m is Renvilia.PHP.Syntax.Ast.ConstDeclList);
			}

			return false;
		}

		public bool NavigateTo(bool preview)
		{
			// Uses NodeSpan when the node implements INodeWithSpan, otherwise the node itself as
			// an INodeSpan. It reports success when NavigationHelpers returns a non-null result.
			return NavigationHelpers.NavigateTo((Node as Renvilia.PHP.Nodes.INodeWithSpan)?.NodeSpan ?? Node as Renvilia.PHP.Nodes.INodeSpan, preview) != null;
		}
	}
}
