/*
 * Represents one file in the rename preview tree and owns the per-location child items. Whenever
 * the file is shown or a child's check state changes, it rebuilds the file's text with only the
 * checked replacements applied and writes that text to a temp .php file. The temp file is loaded
 * through an invisible editor into a text buffer, and each replaced range gets a line marker.
 * CreateTempFile records the marker positions in _markersSpan, and AddMarkers later reads them, so
 * CreateTempFile must run before AddMarkers. Close deletes the temp file, closes the child list
 * and removes the temp path from the project container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using static PHP.VisualStudio.Language.EditorParts;
using PHP.VisualStudio.Language.HtmlEditor;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language.Refactoring.PreviewChanges
{
	internal class FilePreviewItem : IPreviewItem
	{
		/// <summary>
		/// The marker type passed to CreateLineMarker for every replacement highlight.
		/// </summary>
		private const int PreviewMarkerType = 33;

		private readonly IFileInfo _file;
		/// <summary>
		/// Path of the generated preview copy, under the temp metadata directory with a random
		/// name; it is fixed for the item's lifetime.
		/// </summary>
		private readonly string _tempFileName;
		private readonly PreviewChangesEngine _engine;

		private PreviewList _list;
		/// <summary>
		/// Stays null until the first DisplayPreview; ReloadBuffer and the marker cleanup in Close
		/// only act once it exists.
		/// </summary>
		private IVsTextLines _buffer;
		/// <summary>
		/// Children, filled and then sorted by start offset in PreviewChangesEngine.CreateFileItem;
		/// CreateTempFile depends on that ascending order.
		/// </summary>
		public readonly List<IPreviewItem> Items = new List<IPreviewItem>();
		/// <summary>
		/// Live markers in _buffer, invalidated and rebuilt on every regeneration.
		/// </summary>
		private readonly List<IVsTextLineMarker> _markers = new List<IVsTextLineMarker>();
		/// <summary>
		/// Line and column ranges of the replacements in the most recently generated text, waiting
		/// to be turned into markers.
		/// </summary>
		private readonly List<TextSpan> _markersSpan = new List<TextSpan>();

		public FilePreviewItem(PreviewChangesEngine engine, IFileInfo file)
		{
			_file = file;
			_engine = engine;

			// Draws random names until one does not exist on disk; the file itself is only written
			// later, by CreateTempFile.
			do
			{
				_tempFileName = Path.Combine(
					Utils.TempPath,
					SpecialNames.MetadataDirectoryName,
					"$preview$",
					Path.GetRandomFileName()) + ".php";
			} while (File.Exists(_tempFileName));
		}

		public IFileInfo FileInfo
		{
			get { return _file; }
		}

		public string FileName
		{
			get { return _file.FileName; }
		}

		public PreviewChangesEngine Engine
		{
			get { return _engine; }
		}

		public ushort Glyph
		{
			get { return 208; }
		}

		public IntPtr ImageList
		{
			get { return IntPtr.Zero; }
		}

		public bool IsExpandable
		{
			get { return true; }
		}

		public PreviewList Children
		{
			get
			{
				// Built lazily from a snapshot of Items at first access, so items added afterwards
				// stay hidden until Close resets _list.
				return _list ?? (_list = new PreviewList(Items.ToArray()));
			}
		}

		public string GetText(VSTREETEXTOPTIONS options)
		{
			return Path.GetFileName(FileName);
		}

		/// <summary>
		/// While set, UpdateTempFile returns at once, so the children toggled below do not each
		/// rewrite the file; one rewrite follows at the end.
		/// </summary>
		private bool _toggling;

		public _VSTREESTATECHANGEREFRESH ToggleState()
		{
			_toggling = true;
			try
			{
				// Unchecked or partial: only unchecked children flip, so every child ends up
				// checked. Checked: every child flips to unchecked. PCCS_None, meaning no
				// children, does nothing.
				switch (CheckState)
				{
					case __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Unchecked:
					case __PREVIEWCHANGESITEMCHECKSTATE.PCCS_PartiallyChecked:
						foreach (var item in Items)
						{
							if (item.CheckState == __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Unchecked)
							{
								item.ToggleState();
							}
						}
						break;
					case __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked:
						foreach (var item in Items)
						{
							item.ToggleState();
						}
						break;
				}
			}
			finally
			{
				_toggling = false;
			}
			// Runs after _toggling is cleared, so the file is regenerated exactly once for the
			// whole group toggle.
			UpdateTempFile();
			return _VSTREESTATECHANGEREFRESH.TSCR_CURRENT | _VSTREESTATECHANGEREFRESH.TSCR_CHILDREN;
		}

		public __PREVIEWCHANGESITEMCHECKSTATE CheckState
		{
			get
			{
				// With no children the state stays PCCS_None. The first mismatch settles it as
				// partially checked.
				__PREVIEWCHANGESITEMCHECKSTATE state = __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None;
				foreach (var item in Items)
				{
					if (state == __PREVIEWCHANGESITEMCHECKSTATE.PCCS_None)
					{
						state = item.CheckState;
					}
					else if (state != item.CheckState)
					{
						state = __PREVIEWCHANGESITEMCHECKSTATE.PCCS_PartiallyChecked;
						break;
					}
				}
				return state;
			}
		}

		public void DisplayPreview(IVsTextView view)
		{
			// Creates the buffer on the first display; later displays reuse it, and UpdateTempFile
			// keeps it current.
			EnsureTempFile();
			view.SetBuffer(_buffer);
		}

		public void Close(VSTREECLOSEACTIONS vSTREECLOSEACTIONS)
		{
			if (_tempFileName != null && File.Exists(_tempFileName))
			{
				File.Delete(_tempFileName);
			}
			if (_list != null)
			{
				_list.OnClose(new[] { vSTREECLOSEACTIONS });
				_list = null;
			}

			// The temp path is removed from the project only when a buffer was created, because
			// only then was the temp file loaded and analysed.
			if (_tempFileName != null && _buffer != null)
			{
				var projectContainer = _file.Project as ProjectContainer;
				if (projectContainer != null)
				{
					GlobalCodeNode node = GlobalCodeNode.GetNode(AstProvider.GetProvider(_buffer.ToITextBuffer()).LatestSnapshotAst);
					projectContainer.RemoveNode(_tempFileName);
				}
			}
		}

		public Span? Selection
		{
			get { return null; }
		}

		private void EnsureTempFile()
		{
			if (_buffer == null)
			{
				CreateTempFile();

				IVsInvisibleEditor invisibleEditor;
				// The invisible editor hands over the temp file's document data as IVsTextLines
				// without opening a visible window.
				ErrorHandler.ThrowOnFailure(((IVsInvisibleEditorManager)_engine._serviceProvider.GetService(typeof(SVsInvisibleEditorManager))).RegisterInvisibleEditor(
						_tempFileName, null, 1, null, out invisibleEditor));
				var docDataGuid = typeof(IVsTextLines).GUID;
				IntPtr docData;
				// GetDocData returns an AddRef'd IUnknown. The runtime wrapper made from it holds
				// its own reference, so the raw pointer is released in finally.
				ErrorHandler.ThrowOnFailure(invisibleEditor.GetDocData(0, ref docDataGuid, out docData));
				try
				{
					_buffer = Marshal.GetObjectForIUnknown(docData) as IVsTextLines;
				}
				finally
				{
					if (docData != IntPtr.Zero)
					{
						Marshal.Release(docData);
					}
				}

				var textBuffer = _buffer.ToITextBuffer();
				if (textBuffer != null)
				{
					// If that content type is registered it is applied, and the file's project is
					// stored in the buffer properties under the IProjectContainer key.
					var contentType = ContentTypeRegistryService.GetContentType("Phalanger");
					if (contentType != null)
					{
						textBuffer.ChangeContentType(contentType, null);
					}
					textBuffer.Properties[typeof(IProjectContainer)] = _file.Project;
				}
				// At this point _markersSpan has already been filled by the CreateTempFile call
				// above.
				AddMarkers();
			}
		}

		internal void UpdateTempFile()
		{
			if (_toggling) return;
			// Old markers are invalidated first, because the reload replaces the text they point
			// into.
			ClearMarkers();
			CreateTempFile();
			ReloadBuffer();
		}

		private void CreateTempFile()
		{
			// Only checked locations, kept in Items order, which is ascending by start offset; the
			// splice loop below requires ascending, non-overlapping spans.
			var workItems = Items.OfType<LocationPreviewItem>().Where(x => x.CheckState == __PREVIEWCHANGESITEMCHECKSTATE.PCCS_Checked).ToList();

			var replacements = new List<Tuple<Span, string>>();

			var tv = _file.Ast.GetTextVersion();
			string sourceCode;
            ITextVersion currentVersion;
            IProjectionBuffer projectionBuffer;
			// When the file has a live text version, each span is tracked from the AST's version
			// to the current snapshot. A projection buffer's span is then mapped back to the first
			// source span, and the text is read from the disk buffer. Otherwise the engine
			// supplies the code and the spans are used as they are.
			if (tv != null)
            {
                currentVersion = tv.TextBuffer.CurrentSnapshot.Version;
                projectionBuffer = tv.TextBuffer as IProjectionBuffer;
				replacements.AddRange(workItems.Select(item =>
				{
                    // EdgeExclusive tracking leaves out any text inserted exactly at the span's
                    // edges.
                    Span span = SpanUtils.TrackSpan(item.Reference.Span.ToVsSpan(), tv, currentVersion, SpanTrackingMode.EdgeExclusive);
                    if (projectionBuffer != null)
                    {
                        span = projectionBuffer.CurrentSnapshot.MapToSourceSnapshots(span)[0].Span;
                    }
                    return new Tuple<Span, string>(span, item.Replacement);
                }));
				sourceCode = HtmUtils.GetDiskBuffer(tv.TextBuffer).CurrentSnapshot.GetText();
			}
			else
			{
				sourceCode = _engine.GetCode(_file);
				replacements.AddRange(workItems.Select(item =>
				{
					return new Tuple<Span, string>(item.Reference.Span.ToVsSpan(), item.Replacement);
				}));
			}

			// write the file to disk
			// replace with changes
			int readPosition = 0;
			// Example: source "abc foo def foo" with both "foo" spans (4–7 and 12–15) replaced by
			// "x". First "abc " is copied and a marker is recorded at 4, then "x" is appended and
			// readPosition becomes 7. Next " def " is copied, a marker is recorded at 10 and "x"
			// is appended, giving "abc x def x".
			var sb = new System.Text.StringBuilder();
			var markers = new List<Tuple<int, string>>(replacements.Count);
			foreach (var replacement in replacements)
			{
				sb.Append(sourceCode, readPosition, replacement.Item1.Start - readPosition);
				// The marker offset is taken in the new text, after earlier replacements have
				// shifted it, not in the original source.
				markers.Add(new Tuple<int, string>(sb.Length, replacement.Item2));
				sb.Append(replacement.Item2);
				readPosition = replacement.Item1.End;
			}
			sb.Append(sourceCode, readPosition, sourceCode.Length - readPosition);

			_markersSpan.Clear();
			// Each offset becomes a line and column in the generated text. The marker stays on
			// that start line and ends at the column plus the replacement's length.
			var lines = Renvilia.PHP.Text.LineBreaks.Create(sb.ToString());
			foreach (var tuple in markers)
			{
				Renvilia.PHP.Errors.ShortPosition position = tuple.Item1.ToShortPosition(lines);
				_markersSpan.Add(new TextSpan
				{
					iStartLine = position.Line, iStartIndex = position.Column,
					iEndLine = position.Line, iEndIndex = position.Column + tuple.Item2.Length,
				});
			}

			// Line breaks are normalised to Environment.NewLine before writing; the line and
			// column values computed above are per line, so they still apply.
			var src = NewLineUtils.SplitToLines(sb.ToString());
			var newsrc = string.Join(Environment.NewLine, src);

			Directory.CreateDirectory(Path.GetDirectoryName(_tempFileName));
			File.WriteAllText(_tempFileName, newsrc); //we need to save temp file
		}

		private void ClearMarkers()
		{
			foreach (var marker in _markers)
			{
				// A failing Invalidate throws through ErrorHandler and leaves the remaining
				// markers in the list.
				ErrorHandler.ThrowOnFailure(marker.Invalidate());
			}
			_markers.Clear();
			_markersSpan.Clear();
		}

		private void ReloadBuffer()
		{
			if (_buffer != null)
			{
				// Re-reads the regenerated temp file from disk into the existing buffer, then
				// re-marks it using the new _markersSpan.
				_buffer.Reload(1);
				AddMarkers();
			}
		}

		private void AddMarkers()
		{
			foreach (var markerSpan in _markersSpan)
			{
				var line = markerSpan.iStartLine;
				var column = markerSpan.iStartIndex;
				var pMarkers = new IVsTextLineMarker[1];
				// The start line is also passed as the end line, matching the single-line spans
				// built in CreateTempFile.
				ErrorHandler.ThrowOnFailure(_buffer.CreateLineMarker(PreviewMarkerType, line, column,
					markerSpan.iStartLine, markerSpan.iEndIndex, null, pMarkers));
				_markers.Add(pMarkers[0]);
			}

			// After marking, the buffer's latest AST is handed to the project's analysis, so the
			// preview text gets analysed as a node of that project.
			var projectContainer = _file.Project as IProjectContainer;
			if (projectContainer != null)
			{
				var astProvider = AstProvider.GetProvider(_buffer.ToITextBuffer());
				projectContainer.Analysis.AnalyseNode(GlobalCodeNode.GetNode(astProvider.LatestSnapshotAst));
			}
		}
	}
}
