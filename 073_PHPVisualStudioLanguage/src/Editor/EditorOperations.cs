using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes;
using Span = Microsoft.VisualStudio.Text.Span;

namespace PHP.VisualStudio.Language.Editor
{
    static class EditorOperations
    {
        /// <summary>
        /// Gets the default new line character or the given view.
        /// </summary>
        public static string GetNewLineCharacter(ITextView view, ITextSnapshotLine line)
        {
            // The line's own break is preferred so inserted text matches the document's existing
            // line endings.
            if (line != null)
            {
                if (line.LineBreakLength != 0)
                {
                    return line.GetLineBreakText();
                }
                if (line.Snapshot.LineCount > 1)
                {
                    return line.Snapshot.GetLineFromLineNumber(line.Snapshot.LineCount - 2).GetLineBreakText();
                }
            }

            // Without a usable line, the view's editor option decides; Environment.NewLine is used
            // only when no view is given either.
            if (view != null)
            {
                return EditorParts.EditorOptionsFactoryService.GetOptions(view).GetOptionValue<string>(DefaultOptions.NewLineCharacterOptionId);
            }

            return System.Environment.NewLine;
        }

        /// <summary>
        /// Gets the default new line character or the given view.
        /// </summary>
        public static string GetNewLineCharacter(ITextView view, SnapshotPoint at)
        {
            // A default SnapshotPoint has no snapshot, so it is mapped to a null line rather than
            // calling GetContainingLine on it.
            return GetNewLineCharacter(view, at.Snapshot != null ? at.GetContainingLine() : null);
        }


        /// <summary>
        /// Handler for <see cref="VSConstants.VSStd2KCmdID.COMMENT_BLOCK"/>.
        /// </summary>
        public static bool CommentSelection(ITextView view)
        {
            return DoCommentSelection(view, true);
        }

        /// <summary>
        /// Handler for <see cref="VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK"/>.
        /// </summary>
        public static bool UncommentSelection(ITextView view)
        {
            return DoCommentSelection(view, false);
        }

        /// <summary>
        /// The flag picks the direction: false uncomments, true or omitted comments.
        /// </summary>
        public static bool DoCommentSelection(ITextView view, bool comment = true)
        {
            var comm = new CodeCommenter(view);
            if (!comment)
            {
                return comm.UncommentSelection();
            }

            return comm.CommentSelection();
        }

        /// <summary>
        /// Holds per-invocation state for one view; a new instance is created for each command
        /// call.
        /// </summary>
        class CodeCommenter
        {
            readonly IEditorOptions _options;
            readonly ITextView _view;
            /// <summary>
            /// True when the buffer's content type is or derives from "Phalanger"; only then are
            /// HTML comment markers applied.
            /// </summary>
            readonly bool _legacyPhp;

            public CodeCommenter(ITextView view)
            {
                _options = view.Options;
                _view = view;
                _legacyPhp = view.TextDataModel.ContentType.IsOfType("Phalanger");
            }

            string PhpCommentPrefix => "//";

            static bool IntersectsString(SnapshotPoint pos, string expected, out SnapshotSpan expectedSpan)
            {
                if (pos.Snapshot != null && !string.IsNullOrEmpty(expected))
                {
                    for (int i = 0; i < expected.Length + 1; i++)
                    {
                        // Skips offsets that would start before the snapshot or run the delimiter
                        // past the text end.
                        if (pos.Position >= i && pos.Position + expected.Length - i < pos.Snapshot.Length)
                        {
                            var start = pos - i;
                            if (start.GetChar() == expected[0] && pos.Snapshot.GetText(start, expected.Length) == expected)
                            {
                                expectedSpan = new SnapshotSpan(start, expected.Length);
                                return true;
                            }
                        }
                    }
                }

                expectedSpan = default(SnapshotSpan);
                return false;
            }

            /// <summary>
            /// True only when the span stays on one line and leaves non-whitespace text on that
            /// line outside it. A span covering all of a line's code, even with surrounding blanks,
            /// counts as whole-line and returns false.
            /// </summary>
            static bool IsInsideSingleLine(SnapshotSpan span)
            {
                if (span.Length == 0)
                {
                    return false;
                }

                var l = span.Start.GetContainingLine();
                if (l.ExtentIncludingLineBreak.Contains(span.End))
                {
                    if (span.Start.Position > l.Start.Position || span.End.Position < l.End.Position)
                    {
                        var rc = new SnapshotSpan(l.Start, span.Start);
                        // If the text before the span is blank, the text after it must be
                        // non-blank for the span to count as partial.
                        if (string.IsNullOrWhiteSpace(rc.GetText()))
                        {
                            rc = new SnapshotSpan(span.End, l.End);
                            if (string.IsNullOrWhiteSpace(rc.GetText()))
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }
                return false;
            }

            public bool CommentSelection()
            {
                // Groups all edits into one undo step; Commit is reached only on success.
                using (var undoaction = new GlobalUndoAction(Resources.Resources.CommentSelection, true))
                {
                    if (this.DoCommentSelection(this.CommentPhpSpan, this.CommentHtmlSpan))
                    {
                        undoaction.Commit();
                        return true;
                    }
                }

                return false;
            }

            public bool UncommentSelection()
            {
                using (var undoaction = new GlobalUndoAction(Resources.Resources.UncommentSelection, true))
                {
                    if (this.DoCommentSelection(this.UncommentPhpSpan, this.UncommentHtmlSpan))
                    {
                        undoaction.Commit();
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Each commenter receives the current stream selection. A PHP commenter returns the
            /// span to reselect, or null to reselect whole lines.
            /// </summary>
            private bool DoCommentSelection(Func<SnapshotSpan, Span?> phpcommenter, Func<SnapshotSpan, Span?> htmlcommenter)
            {
                var span = _view.Selection.StreamSelectionSpan.SnapshotSpan;
                var lines = EditorOperations.GetNonEmptyLines(span);
                // An all-whitespace selection is treated as success, so the empty undo action
                // still commits.
                if (lines.Count == 0)
                {
                    return true; // nothing to comment
                }

                var tokens = Classify.TokensProvider.GetTokens(span.Snapshot.TextBuffer);

                // Pure PHP path: no token in the covered lines may be a block comment, an open tag
                // or inline HTML.
                if (tokens.GetTokens(Renvilia.PHP.Text.Span.FromBounds(lines[0].Start, lines.Last().End)).ToArray().All(
                    t => t.Category != TokenCategory.BlockComment && t.Token != Tokens.T_OPEN_TAG && t.Token != Tokens.T_INLINE_HTML && t.Token != Tokens.T_OPEN_TAG_WITH_ECHO
                    ))
                {
                    // the selection is inside the PHP block and not in comment:
                    var s = phpcommenter(span);
                    if (s == null)
                    {
                        // The selection has moved with the edit, so the lines are re-read from the
                        // new snapshot, and the full non-empty lines become the new selection.
                        lines = EditorOperations.GetNonEmptyLines(_view.Selection.StreamSelectionSpan.SnapshotSpan);
                        if (lines.Count != 0)
                        {
                            s = new SnapshotSpan(lines[0].Start, lines.Last().End).Span;
                        }
                    }

                    if (s != null)
                    {
                        var snapshot = _view.Selection.StreamSelectionSpan.Snapshot;
                        // Selection and caret use the snapshot after the edit, since the returned
                        // span refers to the edited text.
                        _view.Selection.Select(new SnapshotSpan(snapshot, s.Value), false);
                        _view.Caret.MoveTo(new SnapshotPoint(snapshot, s.Value.End));
                    }

                    return true;
                }
                
                // Only the two-character ranges at the selection's start and at its end are
                // checked; every token in both must be a block comment.
                if (tokens.GetTokens(new Renvilia.PHP.Text.Span(span.Start, 2)).ToArray().Concat(tokens.GetTokens(new Renvilia.PHP.Text.Span(span.End - 1, 2)).ToArray())
                    .All(t => t.Category == TokenCategory.BlockComment)
                    )
                {
                    // we are commenting PHP inside <php comment or inline HTML:
                    if (!_legacyPhp)
                    {
                        // Returning false leaves the undo action uncommitted.
                        return false; // not supported
                    }

                    htmlcommenter(span);
                    return true;
                }

                // Selections matching neither case are left untouched but still reported as
                // handled.
                return true;
            }

            Span? CommentPhpSpan(SnapshotSpan span)
            {
                // A partial single-line selection is wrapped in place; anything else is commented
                // line by line with the // prefix.
                if (span.Length != 0 && IsInsideSingleLine(span))
                {
                    // single line PHP segment:
                    // commenting: just wrap with /* */
                    using (var edit = span.Snapshot.TextBuffer.CreateEdit())
                    {
                        edit.Insert(span.Start, "/*");
                        edit.Insert(span.End, "*/");
                        edit.Apply();
                    }

                    return new Span(span.Start, span.Length + 4);
                }
                else
                {
                    var lines = EditorOperations.GetNonEmptyLines(span);
                    if (lines.Count != 0)
                    {
                        // Measured in columns under the view's indentation options, so all
                        // prefixes line up at the least indented line.
                        int minindent = lines.Min(l => SmartIndent.LeadingSpaceSize(_options, l.GetText()));
                        using (var edit = span.Snapshot.TextBuffer.CreateEdit())
                        {
                            foreach (ITextSnapshotLine l in lines)
                            {
                                var text = l.GetText();
                                var shift = text.IndexOfNonWhiteSpace();
                                var len = SmartIndent.LeadingSpaceSize(_options, text);
                                var extraindent = SmartIndent.IndentationString(_options, len - minindent);
                                // The leading whitespace is rebuilt as the minimum indent, then
                                // //, then the remaining indent. With indents of 4 and 8 spaces
                                // this gives "    //foo" and "    //    bar".
                                edit.Replace(l.Start, shift, SmartIndent.IndentationString(_options, minindent) + PhpCommentPrefix + extraindent);
                            }

                            edit.Apply();
                        }
                    }

                    return null;
                }
            }

            Span? UncommentPhpSpan(SnapshotSpan span)
            {
                SnapshotSpan expectedplus, expectedclose;
                // Both delimiters must be found near the selection's two ends; otherwise line
                // comments are removed instead.
                if (IntersectsString(span.Start, "/*", out expectedplus) && IntersectsString(span.End, "*/", out expectedclose))
                {
                    using (var edit = span.Snapshot.TextBuffer.CreateEdit())
                    {
                        edit.Delete(expectedclose.Span);
                        edit.Delete(expectedplus.Span);
                        edit.Apply();
                    }

                    return Span.FromBounds(expectedplus.Start.Position, expectedclose.End.Position - 4);
                }
                else
                {
                    // Only the first # or // after the indentation is removed per line, and what
                    // follows is kept. "    //    bar" thus returns to "        bar".
                    var lines = GetNonEmptyLines(span);
                    if (lines.Count != 0)
                    {
                        using (var edit = span.Snapshot.TextBuffer.CreateEdit())
                        {
                            foreach (ITextSnapshotLine l in lines)
                            {
                                var text = l.GetText();
                                var shift = text.IndexOfNonWhiteSpace();
                                // A negative index means the line has no non-whitespace character
                                // and is skipped.
                                if (shift >= 0)
                                {
                                    int length = 0;
                                    if (text[shift] == '#')
                                    {
                                        length = 1;
                                    }
                                    else if (text[shift] == '/' && text.Length > shift + 1 && text[shift + 1] == '/')
                                    {
                                        length = 2;
                                    }

                                    if (length != 0)
                                    {
                                        // Lines that do not start with a line-comment marker are
                                        // left unchanged.
                                        edit.Delete(l.Start + shift, length);
                                    }
                                }
                            }

                            edit.Apply();
                        }
                    }

                    return null;
                }
            }

            /// <summary>
            /// Wraps the whole selection in HTML comment markers; the caller ignores the result, so
            /// no reselection occurs.
            /// </summary>
            Span? CommentHtmlSpan(SnapshotSpan span)
            {
                using (var edit = span.Snapshot.TextBuffer.CreateEdit())
                {
                    edit.Insert(span.Start, "<!--");
                    edit.Insert(span.End, "-->");
                    edit.Apply();
                }

                return null;
            }

            /// <summary>
            /// Removes &lt;!-- and --&gt; only when both are found near the selection's ends;
            /// otherwise nothing changes.
            /// </summary>
            Span? UncommentHtmlSpan(SnapshotSpan span)
            {
                SnapshotSpan expectedopen, expectedclose;
                if (IntersectsString(span.Start, "<!--", out expectedopen) && IntersectsString(span.End, "-->", out expectedclose))
                {
                    using (var edit = span.Snapshot.TextBuffer.CreateEdit())
                    {
                        edit.Delete(expectedclose.Span);
                        edit.Delete(expectedopen.Span);
                        edit.Apply();
                    }

                    return null;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Collects the lines overlapping the span, optionally filtered; a null predicate keeps
        /// every line.
        /// </summary>
        private static List<ITextSnapshotLine> GetLines(SnapshotSpan span, Predicate<ITextSnapshotLine> predicate)
        {
            List<ITextSnapshotLine> result = new List<ITextSnapshotLine>();

            // A line starting exactly at span.End is excluded, so a selection ending at a line
            // start skips that line. The span.Start test keeps the line of an empty span placed at
            // a line start.
            for (var l = span.Start.GetContainingLine(); l != null && (l.Start < span.End || l.Start == span.Start); l = span.Snapshot.GetLineFromLineNumber(l.LineNumber + 1))
            {
                if (predicate == null || predicate(l))
                {
                    result.Add(l);
                }

                // Stops at the last line, because asking for the following line number would go
                // past the snapshot.
                if (l.LineNumber == span.Snapshot.LineCount - 1)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Whitespace-only lines are dropped, so they are never prefixed or counted for the minimum
        /// indent.
        /// </summary>
        private static List<ITextSnapshotLine> GetNonEmptyLines(SnapshotSpan span)
        {
            return GetLines(span, line => { return !string.IsNullOrWhiteSpace(line.GetText()); });
        }
    }
}
