/*
 * Base for every row nested under a PHP file in Solution Explorer. Each row is both a display item
 * (text, icons, fonts, tooltips) and, through TreeItemCollection<TreeItem>, the collection of its
 * own children, with itself as the source item. GetPattern returns the row itself for the
 * supported interaction patterns. Invocation forwards to INavigateToTreeItem on the selected rows,
 * so browsing a row opens its declaration.
 */
using Renvilia.PHP.Nodes;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PHP.VisualStudio.Language.Progression.FileTree
{
	internal abstract class TreeItem : TreeItemCollection<TreeItem>,
									   ITreeDisplayItem,
									   ITreeDisplayItemWithImages,
									   IInteractionPatternProvider,
									   IBrowsablePattern, // BrowseTo from solution explorer
									   IContextMenuPattern,
									   IInvocationPattern,
                                       IInvocationController
	{
		private static readonly ImageMoniker[] s_monikers =
		{
			KnownMonikers.AboutBox, KnownMonikers.PageLayout, KnownMonikers.ShowStartWindow, KnownMonikers.TableOK
		};

		private static readonly ImageMoniker[] s_overlays = 
		{
			KnownMonikers.OverlayAlert, KnownMonikers.OverlayError, KnownMonikers.OverlayExcluded, KnownMonikers.OverlayFriend,
			KnownMonikers.OverlayLock,
			KnownMonikers.OverlayLoginDisabled, KnownMonikers.OverlayWarning
		};

		private static readonly ImageMoniker[] s_states =
		{
			KnownMonikers.CheckedInNode, KnownMonikers.CheckedOutForEditNode, KnownMonikers.CheckedOutByOtherUserNode, KnownMonikers.PendingChangeNode,
			KnownMonikers.PendingDeleteNode, KnownMonikers.PendingMergeNode, KnownMonikers.PendingRenameNode, KnownMonikers.PendingUndeleteNode,
			KnownMonikers.SourceControlEditableNode,
			KnownMonikers.SourceControlExcludedNode, KnownMonikers.SourceControlOrphanedNode
		};

        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// The pattern types GetPattern answers. A request for any other type, including
        /// ITreeDisplayItemWithImages, gets null.
        /// </summary>
        private static readonly HashSet<Type> s_supportedPatterns = new HashSet<Type>
		{
			typeof(ITreeDisplayItem),
			typeof(IBrowsablePattern),
			typeof(IContextMenuPattern),
			typeof(IInvocationPattern)
		};

		public abstract string Text { get; }

		public abstract ImageMoniker IconMoniker { get; }

		public sealed override IAttachedCollectionOwner Owner { get; }

		/// <summary>
		/// The row is its own source. Initialize hooks this row's PropertyChanged, and the
		/// enumerator's lazy Update passes the row itself to HasItemsInternal and GetItems.
		/// </summary>
		protected sealed override System.ComponentModel.INotifyPropertyChanged SourceItem => this;

		public TreeItem(IAttachedCollectionOwner owner)
		{
			// May be null, as NodeTreeItem passes null. Dispose calls Owner?.Remove, so a null
			// owner is tolerated.
			Owner = owner;

			// Runs before the derived constructor body. It only attaches a handler to this row, so
			// derived state need not exist yet.
			Initialize();
		}

		public virtual string ToolTipText => null;

		public virtual string StateToolTipText => null;

		public object ToolTipContent => null;

		public virtual FontWeight FontWeight => FontWeights.Normal;

		public virtual FontStyle FontStyle => FontStyles.Normal;

		public bool IsCut => false;

		/// <summary>
		/// The same icon is used expanded and collapsed unless a derived row overrides it.
		/// </summary>
		public virtual ImageMoniker ExpandedIconMoniker => IconMoniker;

		/// <summary>
		/// Default monikers mean no overlay icon and no state icon are drawn.
		/// </summary>
		public ImageMoniker OverlayIconMoniker => default;

		public ImageMoniker StateIconMoniker => default;

		private static ImageMoniker SelectRandom(ImageMoniker[] monikers) => monikers[s_random.Next(0, monikers.Length)];

		TPattern IInteractionPatternProvider.GetPattern<TPattern>()
		{
			// if this.IsCut is false, SolutionExplorer will display default icon for this node.

			// if this.IsCut is true, SolutionExplorer will return Pattern via IInteractionPatternProvider.GetPattern
			// and get OverlayIconMoniker, StateIconMoniker, ToolTipContent and ToolTipText

			if (s_supportedPatterns.Contains(typeof(TPattern)))
			{
				// The row implements every interface in the supported set, so this cast returns
				// the row itself and never null for those types.
				return this as TPattern;
			}

			return null;
		}

		// IBrowsablePattern: https://docs.microsoft.com/en-us/dotnet/api/microsoft.internal.visualstudio.platformui.ibrowsablepattern

		public bool CanPreview => true;

		/// <summary>
		/// The row acts as its own invocation controller, so Invoke below handles browse requests
		/// for it.
		/// </summary>
		public IInvocationController InvocationController => this;

		bool IInvocationController.Invoke(IEnumerable<object> items, InputSource inputSource, bool preview)
		{
			// This is invoked when the user selects this node in the solution explorer then press F7 (f7_Invoke)
			// or clicks on Browse Item (browse_Invoke, f7_Invoke) (if GetBrowserObject returns not null)

			bool result = false;
			// Every selected item is tried, without stopping at the first success. Items that are
			// not INavigateToTreeItem are ignored, and an empty selection returns false.
			foreach (var item in items)
			{
                if (item is INavigateToTreeItem node)
                    if (node.NavigateTo(preview))
                    {
						result = true; // we navigate to at least 1 item, return true
                    }
            }
			return result;
		}

		// IBrowsableRelationshipSource

		public object GetBrowseObject() => null;

		// IContextMenuPattern: https://docs.microsoft.com/en-us/dotnet/api/microsoft.internal.visualstudio.platformui.icontextmenupattern

		public IContextMenuController ContextMenuController => null;
	}
}
