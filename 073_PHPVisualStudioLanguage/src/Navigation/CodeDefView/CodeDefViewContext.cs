/*
 * Feeds the Code Definition window with the declaration locations of the symbol under the caret.
 * Nothing is computed at construction. The first interface call runs EnsureImpl, which reads the
 * caret at that moment, finds the node there and resolves its declarations. It caches them
 * together with a same-length array of spans. GetSpan fills that array one entry at a time as
 * items are asked for.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Shell;
using System;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.IntelliSense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Navigation.CodeDefView
{
	internal class CodeDefViewContext : IVsCodeDefViewContext
	{
		readonly ITextView _view;
		INodeWithSpan[] _nodes;
		INodeSpan[] _spans;
		string _symbol;

		public CodeDefViewContext(ITextView view)
		{
			_view = view;
		}

		void Ensure()
		{
			GuardedOperations.Call(this, EnsureImpl);
		}

		void EnsureImpl()
		{
			// _nodes doubles as the "already computed" flag, so after one successful run the caret
			// is never read again.
			if (_nodes == null)
			{
				var pt = _view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
				if (pt.HasValue)
				{
					var matches = CodeSenseHelpers.FindNodeAt(pt.Value, MatchMode.MethodCall | MatchMode.StrictMatch);
					// ResolveNodes returns an empty collection for null node info, so the count is
					// 0 when nothing is under the caret. Only declarations that carry a span are
					// kept.
					_nodes = CodeSenseHelpers.ResolveNodes(matches).Select(n => n.OriginalNode).OfType<INodeWithSpan>().ToArray();
					_spans = new INodeSpan[this._nodes.Length];
					// An empty string means the caret is in PHP but no node matched. Null, set
					// below for a caret outside PHP, makes GetSymbolName return S_FALSE.
					_symbol = matches != null ? matches.ElementName : String.Empty;
				}
				else
				{
					_nodes = new INodeWithSpan[0];
					_spans = new INodeSpan[0];
					_symbol = null;
				}
			}
		}

		INodeSpan GetSpan(uint index)
		{
			this.Ensure();

			if (index < 0 ||
				_spans == null || index >= _spans.Length)
			{
				return null;
			}

			var span = _spans[index];
			if (span == null)
			{
				// A span is read from its node only on first request and then cached at the same
				// index.
				_spans[index] = span = _nodes[index].NodeSpan;
			}

			return span;
		}

		int IVsCodeDefViewContext.GetCol(uint iItem, out uint piCol)
		{
			var p = NavigationHelpers.PrimaryPos(this.GetSpan(iItem));
			piCol = (uint)p.Column;

			return piCol >= 0 ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		int IVsCodeDefViewContext.GetCount(out uint pcItems)
		{
			Ensure();

			// Reports 0 if the lookup left _nodes unset.
			pcItems = (uint)(_nodes != null ? this._nodes.Length : 0);
			return VSConstants.S_OK;
		}

		int IVsCodeDefViewContext.GetFileName(uint iItem, out string pbstrFilename)
		{
			var span = this.GetSpan(iItem);
			if (span != null)
			{
				pbstrFilename = span.FileName;
				return VSConstants.S_OK;
			}
			else
			{
				pbstrFilename = null;
				return VSConstants.S_FALSE;
			}
		}

		int IVsCodeDefViewContext.GetLine(uint iItem, out uint piLine)
		{
			var p = NavigationHelpers.PrimaryPos(this.GetSpan(iItem));
			piLine = (uint)p.Line;

			return piLine >= 0 ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		int IVsCodeDefViewContext.GetSymbolName(uint iItem, out string pbstrSymbolName)
		{
			Ensure();
			pbstrSymbolName = _symbol;
			return pbstrSymbolName != null ? VSConstants.S_OK : VSConstants.S_FALSE;
		}
	}
}
