/*
 * Represents one reference location inside a file's preview: a leaf that shows the trimmed source
 * line and carries the replacement text. It keeps a checked flag that starts from the reference's
 * IsSafe value. Toggling flips that flag and makes the parent file regenerate its preview, while
 * displaying shows the parent's buffer scrolled to this location.
 */
using System;
using Renvilia.PHP.Refactoring;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Ast;
using static PHP.VisualStudio.Language.EditorParts;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

namespace PHP.VisualStudio.Language.Refactoring.PreviewChanges
{
	internal class LocationPreviewItem : IPreviewItem
	{
		private readonly FilePreviewItem _parent;
		private readonly NodeReference _ref;
		private readonly string _replacement;
	    private bool _checked;
		private readonly string _line;
		private readonly int _lineCol;
		private readonly Renvilia.PHP.Errors.ShortPosition _topPt;

	    public LocationPreviewItem(FilePreviewItem parent, NodeReference reference, string replacement, SourceCodeHelper helper)
		{
			_parent = parent;
			_ref = reference;
			_replacement = replacement;
		    // Only references marked safe start out checked.
		    _checked = reference.IsSafe;

			SourceCodeHelper.SourceLine sourceLine = helper.GetSourceLine(reference.File, reference.Span);
			if (sourceLine == null)
				throw new ArgumentException(string.Format("File '{0}' cannot be read.", reference.File), "reference");

			// Span.Start is used as a column within the line. Example: for "    echo $foo;" with
			// Span.Start 9, the text has 4 leading spaces, so _lineCol is 5, which is where "$foo"
			// sits in the trimmed text that GetText shows.
			var text = sourceLine.Text.TrimStart();
			var columnOffset = sourceLine.Text.Length - text.Length;
			_line = text.TrimEnd();
			_lineCol = sourceLine.Span.Start - columnOffset;

			_topPt = new Renvilia.PHP.Errors.ShortPosition(sourceLine.Line, sourceLine.Span.Start);
		}

		public NodeReference Reference
		{
			get { return _ref; }
		}

		public string Replacement
		{
			get { return _replacement; }
		}

		private TextSpan GetTextSpan()
		{
			// Shifts the stored 0-based line and column to 1-based; for column 9 and length 4 the
			// result covers columns 10 to 13 on a single line.
			return Utils.TextSpan(
				_topPt.Line + 1, _topPt.Column + 1,
				_topPt.Line + 1, _topPt.Column + _ref.Span.Length);
		}

		public ushort Glyph
		{
			get { return 42; }
		}

		public IntPtr ImageList
		{
			get { return IntPtr.Zero; }
		}

		public bool IsExpandable
		{
			get { return false; }
		}

		public PreviewList Children
		{
			get { return null; }
		}

		public string GetText(VSTREETEXTOPTIONS options)
		{
			return _line;
		}

		public _VSTREESTATECHANGEREFRESH ToggleState()
		{
			// The parent state is read before the flip, so the parents are asked to refresh only
			// when the parent's combined state actually changes.
			var oldState = _parent.CheckState;
			_checked = !_checked;
			// Regenerates the parent's temp file, unless the parent is in the middle of its own
			// group toggle.
			_parent.UpdateTempFile();
			var state = _parent.CheckState;
			if (oldState != state)
			{
				return _VSTREESTATECHANGEREFRESH.TSCR_CURRENT | _VSTREESTATECHANGEREFRESH.TSCR_PARENTS;
			}
			return _VSTREESTATECHANGEREFRESH.TSCR_CURRENT;
		}

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get
			{
				if (_checked)
					return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked;
				else
					return __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Unchecked;
			}
		}

		public void DisplayPreview(IVsTextView view)
		{
			_parent.DisplayPreview(view);
			var textSpan = GetTextSpan();
			// Widens the range by one line above and one line below before scrolling it into view.
			view.EnsureSpanVisible(Utils.TextSpan(textSpan.iStartLine - 1, textSpan.iStartIndex, textSpan.iEndLine + 1, textSpan.iEndIndex));
		}

		public void Close(VSTREECLOSEACTIONS vSTREECLOSEACTIONS)
		{
		}

		public Span? Selection
		{
			// The range is relative to the trimmed line that GetText returns, not to the file.
			get { return new Span(_lineCol, _ref.Span.Length); }
		}
	}
}
