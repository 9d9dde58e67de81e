/*
 * Inserts a PHP use alias into an editor buffer at a place chosen from the parsed AST, then
 * records the alias on that AST. The caret is mapped into the AST's text version. GetStatement
 * then picks the anchor span after which the new use goes: the first open tag line, the last use
 * statement before the caret, or a namespace start. The anchor is mapped back to the editor
 * version to get the insert and indent positions. A refactoring code action builds the text, which
 * is applied as one buffer edit. The view overload wraps this in an undo unit and can reformat the
 * inserted text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Editor.Formatter;
using PHP.VisualStudio.Language.Nodes.Ast;
using Span = Microsoft.VisualStudio.Text.Span;

namespace PHP.VisualStudio.Language.Refactoring
{
    /// <summary>
    /// Helper class for adding alias.
    /// </summary>
    public static class AliasInsert
    {
        /// <summary>
        /// Carriage returns and line feeds are both stripped by the trims below, so the measured
        /// text ends before the line break.
        /// </summary>
        const string _newline = "\r\n";

        /// <summary>
        /// True when pos is at or after the statement's start; the statement's end is not checked.
        /// </summary>
        static bool IsPosInStatement(this int pos, LangElement statement)
        {
            return pos >= statement.Span.Start;
        }

        /// <summary>
        ///  Active span overlaps with other <see cref="span"/>.
        /// </summary>
        static bool OverlapsWithSpan(this Span span, Renvilia.PHP.Text.Span other)
        {
            return span.OverlapsWith(PHP.VisualStudio.Utils.ToVsSpan(other));
        }

        /// <summary>
        /// Returns the largest End among comments that overlap the line, or -1 when none does, so
        /// callers can tell "no comment" from a real position.
        /// </summary>
        static int MaxCommentOverlaps(this IReadOnlyList<Renvilia.PHP.Text.Span> comments, Span lineSpan)
        {
            int end = -1;
            for (int i = 0; i < comments.Count; i++)
            {
                var comment = comments[i];
                if (OverlapsWithSpan(lineSpan, comment))
                {
                    end = Math.Max(end, comment.End);
                }
            }

            return end;
        }

        /// <summary>
        /// Checks the whole line that contains position, for both block and line comments; -1 means
        /// neither kind touches that line.
        /// </summary>
        static int GetMaxCommentOnLine(ICodeComments comments, int position, ITextSnapshot snapshot)
        {
            var ln = snapshot.GetLineFromPosition(position);
            var lineSpan = new Microsoft.VisualStudio.Text.Span(ln.Start, ln.Length);

            return Math.Max(comments.PhpBlockComments.MaxCommentOverlaps(lineSpan), comments.PhpLineComments.MaxCommentOverlaps(lineSpan));
        }

        /// <summary>
        /// Measures the range with trailing CR/LF removed so the span stops before the line break.
        /// For example, start 10 and end 25 over "use A\B; // c" plus CRLF is 15 characters,
        /// trimmed to 13, giving span (10, 13).
        /// </summary>
        static Renvilia.PHP.Text.Span TrimmedSpan(this ITextSnapshot snapshot, int start, int end)
        {
            string text = snapshot.GetText(start, end - start).TrimEnd(_newline.ToCharArray());
            return new Renvilia.PHP.Text.Span(start, text.Length);
        }

        /// <summary>
        /// Gets text span of statement before which an alias should be inserted.
        /// </summary>
        static Renvilia.PHP.Text.Span GetStatement(GlobalCode ast, int position, ITextSnapshot snapshot)
        {
            // Without comment data or a PHP open tag there is no anchor, so Span.Invalid is
            // returned and callers must check IsValid.
            var comments = ast.GetCodeComments();
            if (comments == null || comments.PhpOpenTags.Length == 0)
            {
                return Renvilia.PHP.Text.Span.Invalid;
            }

            // The first open tag entry is the default anchor; its text is re-measured without the
            // line break so the insert lands at that line's end.
            var afterOpenTagsLineEnd = comments.PhpOpenTags[0].Item1;
            string afterOpenTagsLineText = snapshot.GetText(PHP.VisualStudio.Utils.ToVsSpan(afterOpenTagsLineEnd)).TrimEnd(_newline.ToCharArray());
            afterOpenTagsLineEnd = new Renvilia.PHP.Text.Span(afterOpenTagsLineEnd.Start, afterOpenTagsLineText.Length);

            var span = afterOpenTagsLineEnd;
            // Statements are walked in source order, and the walk stops at the first one starting
            // past position. Later matches overwrite earlier ones, so the anchor ends up as the
            // last qualifying statement at or before the caret.
            foreach (var element in ast.Statements)
            {
                if (element.Span.Start > position)
                {
                    break;
                }

                if (element is UseStatement)
                {
                    // After use statement
                    span = element.Span;
                }
                else if (element is NamespaceDecl nspDecl)
                {
                    // Namespace declaration contains position or it is a namespace
                    // declaration without braces.
                    if (nspDecl.Span.Contains(position) || nspDecl.IsSimpleSyntax)
                    {
                        // A namespace without braces anchors on its own declaration span. A braced
                        // one anchors on a one-character span at the start of its body, so the
                        // insert position falls just after that first body character.
                        span = nspDecl.IsSimpleSyntax ? nspDecl.Span : new Renvilia.PHP.Text.Span(nspDecl.Body.Span.Start, 1);

                        // Inside the chosen namespace the same rule applies: the last use
                        // statement starting at or before position becomes the anchor.
                        foreach (var nspStatement in nspDecl.Body.Statements)
                        {
                            if (nspStatement.Span.Start > position)
                            {
                                break;
                            }

                            if (nspStatement is UseStatement)
                            {
                                // Namespace alias
                                span = nspStatement.Span;
                            }
                        }
                    }
                }
            }

            // If a comment sits on the line where the anchor ends, the span is stretched to that
            // comment's end. For "use A; // note" the new use then goes after "// note", not
            // between the statement and its comment.
            int maxCommentEnd = GetMaxCommentOnLine(comments, span.End, snapshot);
            if (maxCommentEnd < 0)
            {
                return span;
            }
            else
            {
                // Math.Max keeps the anchor's own end when the comment ends earlier, and
                // TrimmedSpan drops trailing CR/LF from the measured range.
                return snapshot.TrimmedSpan(span.Start, Math.Max(span.End, maxCommentEnd));
            }
        }

        /// <summary>
        /// The insert goes at the anchor's end, mapped from the AST version to the editor version
        /// with positive tracking.
        /// </summary>
        static int GetInsertPosition(Renvilia.PHP.Text.Span span, ITextVersion astVersion, ITextVersion editorVersion)
        {
            return SpanUtils.TrackPosition(span.End, astVersion, editorVersion, PointTrackingMode.Positive);
        }

        /// <summary>
        /// The anchor's start, mapped the same way, gives the column whose indentation the new use
        /// copies.
        /// </summary>
        static int GetIndentPosition(Renvilia.PHP.Text.Span span, ITextVersion astVersion, ITextVersion editorVersion)
        {
            return SpanUtils.TrackPosition(span.Start, astVersion, editorVersion, PointTrackingMode.Positive);
        }

        /// <summary>
        /// Inserts alias into file managed by an AST.
        /// </summary>
        public static Renvilia.PHP.Text.Span InsertAlias(SnapshotPoint position, IEditorOptions options, GlobalCode ast, QualifiedName qname, AliasKind kind)
        {
            var snapshot = position.Snapshot;

            if (snapshot == null || options == null || ast == null)
            {
                throw new ArgumentNullException();
            }

            var astVersion = ast.GetTextVersion();
            // Without a text version, AST positions cannot be mapped to the editor, so nothing is
            // inserted and Span.Invalid is returned.
            if (astVersion == null || ast.GetCodeComments().PhpOpenTags.Length == 0)
            {
                return Renvilia.PHP.Text.Span.Invalid;
            }

            var buffer = snapshot.TextBuffer;

            // The caret is mapped into the AST's version because statement and comment spans use
            // that version's coordinates.
            int astPos = SpanUtils.TrackPosition(position.Position, snapshot.Version, astVersion, PointTrackingMode.Positive);

            var statement = GetStatement(ast, astPos, snapshot);
            int insertPosition = GetInsertPosition(statement, astVersion, snapshot.Version);

            // The indentation string comes from the editor column at the anchor's start; the sort
            // flags are passed through to the code action.
            var use = RefactoringFactory.GetInsertUseCodeAction(SmartIndent.IndentationString(options, SmartIndent.PositionColumn(options, new SnapshotPoint(snapshot, GetIndentPosition(statement, astVersion, snapshot.Version)))),
                insertPosition, qname, kind, SortUsesFlags.SortText | SortUsesFlags.DistinguishUsePrefixes | SortUsesFlags.DefaultSpacing);
            // The action is applied against the buffer's current tokens and yields a span plus
            // replacement text, which goes in as a single edit.
            var action = use.Apply(buffer.GetTokens(), insertPosition);

            using (var edit = buffer.CreateEdit())
            {
                edit.Replace(PHP.VisualStudio.Utils.ToVsSpan(action.Span), action.NewText);
                edit.Apply();
            }

            // Aliases recorded earlier are kept, and an empty array starts the list when the
            // property is absent.
            if (!ast.TryGetProperty(out ParserFactory.ExtraNamingAlias[] extraNamingAliases))
            {
                extraNamingAliases = new ParserFactory.ExtraNamingAlias[0];
            }

            // The new alias is appended, so the AST carries every alias added through this method.
            ast.SetProperty((extraNamingAliases.Append(new ParserFactory.ExtraNamingAlias(qname, kind)).ToArray()));

            // The result starts where the replacement began and is as long as the new text;
            // replacing at 40 with 18 characters gives (40, 18).
            return new Renvilia.PHP.Text.Span(action.Span.Start, action.NewText.Length);
        }

        /// <summary>
        /// Inserts alias into file managed by an AST and refactors all references to this class.
        /// </summary>
        public static void InsertAlias(SnapshotPoint position, ITextView view, GlobalCode ast, QualifiedName qname, AliasKind kind = AliasKind.Type, bool reformat = false)
        {
            if (position.Snapshot == null || view == null || ast == null)
            {
                throw new ArgumentNullException();
            }

            // The insert and any reformat form one undo unit named after the qualified name.
            using (new UndoAction(view, qname.ToString()))
            {
                var span = InsertAlias(position, view.Options, ast, qname, kind);

                // Reformat runs only when something was inserted, since an invalid span means the
                // insert was skipped; a null formatter also skips it.
                if (span.IsValid && reformat)
                {
                    var formatter = PhpFormatterProvider.GetFormatter(view, position.Snapshot.TextBuffer);
                    formatter?.FormatPhp(span.ToVsSpan(), false);
                }
            }
        }
    }
}
