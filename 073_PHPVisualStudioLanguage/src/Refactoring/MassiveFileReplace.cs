/*
 * Collects text replacements for one file, each tied to a node reference, and applies them all
 * when Commit runs, which Dispose calls. Replace only queues. Commit sorts the queue by start,
 * edits the editor buffer (FileReplace instead rebuilds and writes the file text), and reports
 * each change's line and column to the IDE output. It then reparses the new text to update the
 * project node. Create opens the file in the editor and returns the buffer-based variant, throwing
 * when no view is obtained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Resources;

namespace PHP.VisualStudio.Language.Refactoring
{
    internal abstract class MassiveFileReplace : IDisposable
    {
        private readonly Renvilia.PHP.Nodes.Project.IFileInfo _file;
        public Renvilia.PHP.Nodes.Project.IFileInfo FileInfo { get { return _file; } }
        /// <summary>
        /// Pending (reference, new text) pairs, kept in the order added until GetReplacements sorts
        /// them in place.
        /// </summary>
        private readonly List<KeyValuePair<NodeReference, string>> _replacements = new List<KeyValuePair<NodeReference, string>>();

        protected MassiveFileReplace(Renvilia.PHP.Nodes.Project.IFileInfo file)
        {
            _file = file;
        }

        private sealed class TextBufferReplace : MassiveFileReplace
        {
            private readonly ITextBuffer _buffer;
            private readonly ITextView _view;
            private readonly ITextVersion _versionAt;

            public TextBufferReplace(Renvilia.PHP.Nodes.Project.IFileInfo file, ITextView view)
                : base(file)
            {
                // When the AST has a text version, that version's buffer is edited and reference
                // spans are tracked from it; otherwise the view's buffer is edited and spans are
                // used as given.
                var versionAt = file.Ast.GetTextVersion();

                this._view = view;
                this._buffer = versionAt != null ? versionAt.TextBuffer : view.TextBuffer;
                this._versionAt = versionAt;
            }

            public override void Commit()
            {
                // All spans refer to the same pre-edit text, so ascending order mainly keeps the
                // messages in file order.
                var list = GetReplacements(ListOrder.Ascending);
                if (list.Count == 0)
                    return;

                // Positions are taken from the snapshot before the edit and are moved forward to
                // the edited text once it has been applied, so each message follows the net length
                // change of the earlier replacements. For example, replacing three characters with
                // seven shifts every later message by four.
                var messages = new List<Tuple<SnapshotPoint, string>>(list.Count);

                ITextSnapshot editedSnapshot = _buffer.CurrentSnapshot;
                // Translate the position back to the source snapshot
                IProjectionSnapshot projectedSnapshot = editedSnapshot as IProjectionSnapshot;

                // The edit covers every queued replacement, so the buffer moves to its new text in
                // a single change, tagged with this instance.
                using (var edit = _buffer.CreateEdit(EditOptions.None, null, this))
                {
                    foreach (var x in list)
                    {
                        var span = x.Key.Span.ToVsSpan();

                        if (_versionAt != null)
                        {
                            // Edge-inclusive tracking maps the AST-version span to the current
                            // snapshot, so text typed at either edge since parsing is included in
                            // the replaced range.
                            span = span.TrackSpan(_versionAt, editedSnapshot.Version, Microsoft.VisualStudio.Text.SpanTrackingMode.EdgeInclusive);
                        }

                        SnapshotSpan snapSpan = new SnapshotSpan(editedSnapshot, span);

                        // The point is taken before Apply and, for a projection buffer, mapped to
                        // its source snapshot so the report refers to the underlying text.
                        messages.Add(new Tuple<SnapshotPoint, string>(
                            ((projectedSnapshot != null) ? projectedSnapshot.MapToSourceSnapshot(snapSpan.Start) : snapSpan.Start),
                            x.Key.IsDeclaration ? Resources.Resources.RefactorUpdatedDefinition : Resources.Resources.RefactorUpdatedReference));

                        edit.Replace(span, x.Value);
                    }

                    edit.Apply();
                }

                // Report all the messages
                foreach (var t in messages)
                {
                    // A failure while reporting one message is swallowed, so the remaining
                    // messages are still reported and the project update still runs.
                    try
                    {
                        // - Find the containing file
                        var point = t.Item1.TranslateTo(t.Item1.Snapshot.TextBuffer.CurrentSnapshot, PointTrackingMode.Negative);
                        // The point has already been moved to its buffer's latest snapshot with
                        // negative tracking. The column is its offset from the start of the
                        // containing line.
                        ITextSnapshotLine containingLine = point.GetContainingLine();
                        int lineNumber = containingLine.LineNumber;
                        int column = point - containingLine.Start;

                        // - Write the message
                        IdeHelper.OutputOperation(_view.GetFilePath(), lineNumber, column, t.Item2);
                    }
                    catch
                    {
                        /* It's not a disaster if this fails */
                    }
                }

                // The project is reparsed from the buffer's new text; the snapshot is attached
                // only when the AST had a version to track against.
                this.UpdateProject(_buffer.CurrentSnapshot.GetText(), (_versionAt != null ? _buffer.CurrentSnapshot : null));
            }
        }

        private sealed class FileReplace : MassiveFileReplace
        {
            private readonly string _code;

            public FileReplace(Renvilia.PHP.Nodes.Project.IFileInfo file, string code)
                : base(file)
            {
                this._code = code;
            }

            public override void Commit()
            {
                // File modification has to be accomplished with respect to recent modifications of the opened files. If the file is opened, they are updated through the Buffer.

                // Arrange replacements from the start of the file.
                var list = GetReplacements(ListOrder.Ascending);
                if (list.Count == 0)
                    return;

                // Spans must be sorted and must not overlap, because index marks the first
                // character of code not yet copied.
                var code = this._code;
                StringBuilder sb = new StringBuilder(code.Length);
                // Example: for "$x = foo();" with span 5..8 replaced by "bar", the loop copies "$x
                // = ", then "bar", sets index to 8, and the tail "();" is appended after the loop.
                int index = 0;

                foreach (var x in list)
                {
                    // get line, column
                    int lineNumber, column;
                    // Line and column come from the source unit's line breaks, matching positions
                    // in the unedited code.
                    TextUtils.GetLineColumnFromPosition(this.FileInfo.Ast.ContainingSourceUnit.LineBreaks, x.Key.Span.Start, out lineNumber, out column);

                    // output operation message
                    IdeHelper.OutputOperation(_file.FileName, lineNumber, column, x.Key.IsDeclaration ? Resources.Resources.RefactorUpdatedDefinition : Resources.Resources.RefactorUpdatedReference);

                    sb.Append(code, index, x.Key.Span.Start - index);
                    sb.Append(x.Value);
                    index = x.Key.Span.End;
                }

                sb.Append(code, index, code.Length - index);

                // The new text is written to disk and then reparsed into the project, with no
                // snapshot attached.
                File.WriteAllText(this.FileInfo.FileName, sb.ToString());

                this.UpdateProject(sb.ToString(), null);
            }
        }

        /// <summary>
        /// None leaves the list in insertion order.
        /// </summary>
        protected enum ListOrder
        {
            None = 0,
            Ascending,
            Descending,
        }

        /// <summary>
        /// Sorts the shared list in place and returns it rather than a copy. Subtracting two
        /// non-negative starts cannot overflow.
        /// </summary>
        protected List<KeyValuePair<NodeReference, string>> GetReplacements(ListOrder order)
        {
            if (order == ListOrder.Ascending)
            {
                _replacements.Sort((a, b) => { return a.Key.Span.Start - b.Key.Span.Start; });
            }
            else if (order == ListOrder.Descending)
            {
                _replacements.Sort((a, b) => { return b.Key.Span.Start - a.Key.Span.Start; });
            }

            return _replacements;
        }

        public abstract void Commit();

        protected void UpdateProject(string code, ITextSnapshot snapshot)
        {
            var project = _file.Ast.GetProject() as VsProjectContainer;
            string filename = _file.FileName;

            // If parsing yields no AST, the project node is left unchanged.
            var sourceUnit = CodeParserHelper.ParseCode(project, filename, code, out var _);
            if (sourceUnit.Ast != null)
            {
                if (snapshot != null) {
                    sourceUnit.SetProperty(snapshot);
                }

                // use parsed code_text to update project
                project.UpdateNode(GlobalCodeNode.GetNode(sourceUnit.Ast), code, ContainerUpdateFlags.UpdateLastReadTime);
            }
        }

        /// <summary>
        /// The file is opened in the editor before any replacement is queued, and the buffer
        /// variant is returned; a missing view throws.
        /// </summary>
        public static MassiveFileReplace Create(Renvilia.PHP.Nodes.Project.IFileInfo file, SourceCodeHelper sources)
        {
            ExceptionUtils.ThrowIfNull(file);

            // file is opened in the vs editor
            IVsTextView vsTextView = ShellUtils.OpenDocument(null, file.FileName);
            ITextView view = vsTextView != null ? vsTextView.ToITextView() : null;

            if (view == null) throw new ArgumentNullException("view");

            return new TextBufferReplace(file, view);
        }

        /// <summary>
        /// Only queues the pair; neither buffer nor file changes until Commit.
        /// </summary>
        public void Replace(NodeReference r, string text)
        {
            this._replacements.Add(new KeyValuePair<NodeReference, string>(r, text));
        }

        /// <summary>
        /// Disposing applies the queued replacements, so a using block around the Replace calls
        /// commits them on exit.
        /// </summary>
        public virtual void Dispose()
        {
            this.Commit();
        }
    }
}
