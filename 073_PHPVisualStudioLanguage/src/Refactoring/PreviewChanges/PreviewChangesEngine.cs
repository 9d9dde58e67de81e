/*
 * Drives the rename preview dialog. It groups (reference, replacement) pairs by file into
 * FilePreviewItems, each with LocationPreviewItem children sorted by position, and hands the root
 * list to the dialog. It also supplies the dialog's title, description and confirmation text. On
 * apply it writes the checked replacements file by file inside one global undo action, and Dispose
 * closes every file item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Ast;
using static PHP.VisualStudio.Language.EditorParts;
using PHP.VisualStudio.Language.Resources;

namespace PHP.VisualStudio.Language.Refactoring.PreviewChanges
{
	internal class PreviewChangesEngine : IVsPreviewChangesEngine, IDisposable
	{
		/// <summary>
		/// Internal so that FilePreviewItem can fetch the invisible editor manager from it.
		/// </summary>
		internal readonly IServiceProvider _serviceProvider;
		private readonly PreviewList _list;
		private readonly INodeInfo _node;
		private readonly string _oldValue, _newvalue;

		private readonly SourceCodeHelper _sources;

		public PreviewChangesEngine(IServiceProvider serviceProvider, string oldValue, string newValue,
			INodeInfo node, IEnumerable<Tuple<NodeReference, string>> items, SourceCodeHelper sources)
		{
			_serviceProvider = serviceProvider;
			_oldValue = oldValue;
			_newvalue = newValue;
			_node = node;
			_sources = sources;

			var fileItems = CreatePreviewItems(items);
			IPreviewItem[] previewItems = fileItems.ToArray();
			_list = new PreviewList(previewItems);
		}

		private List<FilePreviewItem> CreatePreviewItems(IEnumerable<Tuple<NodeReference, string>> items)
		{
			// Produces one file item per distinct IFileInfo, in the order each file first appears
			// among the items.
			return new List<FilePreviewItem>(
				from g in items.GroupBy(t => t.Item1.File)
				select CreateFileItem(g)
				);
		}

		private FilePreviewItem CreateFileItem(IGrouping<IFileInfo, Tuple<NodeReference, string>> items)
		{
			FilePreviewItem fileItem = new FilePreviewItem(this, items.Key);

			fileItem.Items.AddRange(from t in items
									select (IPreviewItem)new LocationPreviewItem(fileItem, t.Item1, t.Item2, _sources));
			// Sorts by ascending start offset; FilePreviewItem.CreateTempFile splices the
			// replacements in this order.
			fileItem.Items.Sort(LocationComparer);
			return fileItem;
		}

		public string GetCode(IFileInfo file)
		{
			return _sources.GetCode(file);
		}

		public string OldValue { get { return _oldValue; } }

		private static int LocationComparer(IPreviewItem leftItem, IPreviewItem rightItem)
		{
			// The casts hold because CreateFileItem only ever adds LocationPreviewItem children.
			var left = (LocationPreviewItem)leftItem;
			var right = (LocationPreviewItem)rightItem;
			return left.Reference.Span.Start - right.Reference.Span.Start;
		}

		public int ApplyChanges()
		{
			// The same formatted name labels the undo action and is written to the cleared output
			// pane.
			string undoName = string.Format(Resources.Resources.RenameAction, _oldValue, _newvalue);

			IdeHelper.ClearOutput();
			IdeHelper.OutputMessage("\n" + undoName);

			// The second argument reports whether more than one file item is present; the action
			// is committed only after every file has been processed.
			using (var global = new Editor.GlobalUndoAction(undoName, _list.Items.Length > 1))
			{
				foreach (FilePreviewItem fileItem in _list.Items)
				{
					var things = fileItem.Items.Cast<LocationPreviewItem>().Where(x => x.CheckState == __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked).ToList();
					// Files with no checked locations are skipped entirely.
					if (things.Count == 0) continue;

					// One MassiveFileReplace per file receives all of that file's checked
					// replacements and is disposed before the next file starts.
					using (var massive = MassiveFileReplace.Create(fileItem.FileInfo, _sources))
					{
						foreach (var locationItem in things)
						{
							massive.Replace(locationItem.Reference, locationItem.Replacement);
						}
					}
				}

				global.Commit();
			}

			return VSConstants.S_OK;
		}

		public int GetConfirmation(out string pbstrConfirmation)
		{
			pbstrConfirmation = Resources.Resources.RefactorApply;
			return VSConstants.S_OK;
		}

		public int GetDescription(out string pbstrDescription)
		{
			pbstrDescription = string.Format(Resources.Resources.RefactorRenameDescription, _oldValue, _newvalue);
			return VSConstants.S_OK;
		}

		public int GetHelpContext(out string pbstrHelpContext)
		{
			pbstrHelpContext = null;
			// No help context exists, so this reports E_NOTIMPL with a null string.
			return VSConstants.E_NOTIMPL;
		}

		public int GetRootChangesList(out object ppIUnknownPreviewChangesList)
		{
			ppIUnknownPreviewChangesList = _list;
			return VSConstants.S_OK;
		}

		public int GetTextViewDescription(out string pbstrTextViewDescription)
		{
			pbstrTextViewDescription = Resources.Resources.RefactorRenameViewDescription;
			return VSConstants.S_OK;
		}

		public int GetTitle(out string pbstrTitle)
		{
			pbstrTitle = string.Format(Resources.Resources.RefactorRenameTitle, NodeKindName(_node.NodeKind));
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Four kinds get readable names, for example TypeDecl gives "class or interface"; any
		/// other kind falls back to its enum name in lowercase.
		/// </summary>
		public static string NodeKindName(NodeKind kind)
		{
			switch (kind)
			{
				case NodeKind.LocalVariable:
					return "local variable";
				case NodeKind.GlobalVariable:
					return "global variable";
				case NodeKind.TypeDecl:
					return "class or interface";
				case NodeKind.ClassConstant:
					return "class constant";
				default:
					return kind.ToString().ToLower();
			}
		}

		public int GetWarning(out string pbstrWarning, out int ppcwlWarningLevel)
		{
			// There is never a warning: a null string and level 0, returned with S_OK.
			pbstrWarning = null;
			ppcwlWarningLevel = 0;
			return VSConstants.S_OK;
		}

		public void Dispose()
		{
			// Each top-level file item is closed with discard, which deletes its temp file and
			// closes its child list.
			foreach (var item in _list.Items)
			{
				item.Close(VSTREECLOSEACTIONS.TCA_CLOSEANDDISCARD);
			}
		}
	}
}
