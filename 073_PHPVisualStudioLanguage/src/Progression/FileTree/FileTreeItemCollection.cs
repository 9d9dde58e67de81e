/*
 * Supplies the child rows under a PHP file node in Solution Explorer. Update on the base
 * collection passes the file's info to GetItems, which builds one NodeTreeItem for each top-level
 * type, function and constant; the base then sorts these rows by text and diffs them against the
 * current list. The owning provider stores this collection under CanonicalName.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace PHP.VisualStudio.Language.Progression.FileTree
{
	internal class FileTreeItemCollection : TreeItemCollection<IFileInfo>
	{
		public override IAttachedCollectionOwner Owner { get; }

		public IVsHierarchyItem SourceHierarchyItem { get; }

		protected override INotifyPropertyChanged SourceItem => SourceHierarchyItem;

		public string CanonicalName { get; }

		public FileTreeItemCollection(TreeProvider owner, IVsHierarchyItem source)
		{
			Owner = owner ?? throw new ArgumentNullException(nameof(owner));
			SourceHierarchyItem = source ?? throw new ArgumentNullException(nameof(source));
			// Captured once so that IAttachedCollectionOwner.Remove in the provider can drop this
			// collection under the same key it was added with.
			CanonicalName = source.CanonicalName;

			// Must run after SourceHierarchyItem is assigned, because Initialize subscribes to
			// SourceItem.PropertyChanged, and SourceItem reads that property.
			Initialize();
		}

		private void AddRange<T>(List<TreeItem> list, T[] array) where T : INode
		{
			if (array != null)
			{
				for (int i = 0; i < array.Length; i++)
				{
					var item = array[i];
					// Null entries are skipped, so a file with nulls in its arrays simply shows
					// fewer rows.
					if (item != null)
					{
						list.Add(new NodeTreeItem(item));
					}
				}
			}
		}

		protected override void GetItems(IFileInfo source, List<TreeItem> list)
		{ 
			// The order of these calls does not set the display order, since the base class sorts
			// rows by Text before diffing.
			AddRange(list, source.Types);
			AddRange(list, source.Functions);
			AddRange(list, source.Constants);
		}

		protected override bool HasItemsInternal(IFileInfo source)
		{
			// Decides whether the file node shows an expand button: a file with no types,
			// functions or constants shows none.
			return source.Types.Length != 0 ||
				   source.Functions.Length != 0 ||
				   source.Constants.Length != 0;
		}
	}
}
