using PHP.VisualStudio.Language.Nodes;
using System;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Formatter.Helpers;
using static Renvilia.PHP.Syntax.Lexer;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// A composer handling block comments 
    /// </summary>
    internal class CommentComposer : IndentCountingComposer
    {
        public CommentComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, settings, ws)
        {
        }

        /// <summary>
        /// When token is block comment which is not at the start of a line should be properly formatted.
        /// </summary>
        public override void ConsumeToken(Renvilia.PHP.Syntax.Tokens token, string text, Span position)
        {
            if (token.IsComment() && IsBlockComment(text.AsSpan()))
            {
                var sb = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();
                var lines = text.AsSpan().SplitLines();
                // The first line holds the opening marker and is skipped, so a comment with no
                // continuation lines counts as star-aligned.
                var allLinesStarWithStar = AllLinesBeginWithChar(lines, '*');
                int originalIndentGap = 0;
                string originalText;
                foreach (var line in lines)
                {
                    // An empty builder marks the first line, so a leading newline is written
                    // before every line except the first.
                    bool isFirstLine = sb.Length == 0;
                    if (!isFirstLine)
                        sb.Append(NewLine);

                    // Only the first line is left unindented, because the formatter has already
                    // placed it at Column; it also fixes the gap for every later line.
                    if (isFirstLine)
                    {
                        // Get the indentation level of the first line of the comment in the original document.
                        if (Context.SourceUnit?.TryGetSnapshot(out originalText) == true &&
                            originalText != null)
                        {
                            Renvilia.PHP.Text.TextUtils.GetLineColumnFromPosition(Context.LineBreaks, position.Start, out var originalLine, out var originalColumn);
                            var originalLineSpan = Context.LineBreaks.GetLineSpan(originalLine);
                            var originalLineSpanText = originalText.AsSpan(originalLineSpan);
                            var originalLineSpanTextBaseOnOriginalColumn = originalLineSpanText.Slice(0, originalColumn);
                            // The column number in the original line is equal to the actual (code style with tab count) indentation level in the original document.
                            var originalFirstLineIndentColumn = CountColumn(originalLineSpanTextBaseOnOriginalColumn);
                            // Positive when the formatter moved the comment right, negative when
                            // it moved left; e.g. original start column 8, new Column 4 gives a
                            // gap of -4.
                            originalIndentGap = Column - originalFirstLineIndentColumn;
                        }
                        else
                        {
                            // Fail to get original text: use column number to fallback the original indentation level (needs column in spaces).
                            Renvilia.PHP.Text.TextUtils.GetLineColumnFromPosition(Context.LineBreaks, position.Start, out var _, out var originalColumn);
                            // Without the original text, tabs before the comment are counted as
                            // one column each, so the gap is only exact for space indentation.
                            originalIndentGap = Column - originalColumn;
                        }
                    }
                    else if (!line.IsWhiteSpace())
                    {
                        // Adjust the indent to formatted indent level.
                        var indentUnit = allLinesStarWithStar
                            // If all lines all start with a '*', this means this block comment follows phpdoc style. 
                            // Add a space after last indent to make '*' aligns.
                            ? Column + 1
                            : Math.Max(0, this.Settings.CountLeadingWhitespaceSize(line) + originalIndentGap);
                        var indent = WS.GetIndentationString(0, indentUnit);
                        sb.Append(indent);
                    }

                    // Leading whitespace is always dropped, so a whitespace-only line is emitted
                    // as an empty line.
                    sb.Append(line.TrimStart().ToString());
                }

                text = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(sb);
            }

            base.ConsumeToken(token, text, position);
        }

        private static bool IsBlockComment(ReadOnlySpan<char> comment)
            => comment.Length >= 2 && comment[0] == '/' && comment[1] == '*';

        private int CountColumn(ReadOnlySpan<char> text)
        {
            var column = 0;

            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                // A tab adds the full tab size rather than rounding to the next tab stop, matching
                // how the formatter counts indentation.
                if (character == '\t')
                    column += Settings.TabSize();
                else if (NewLinesUtils.IsNewLineCharacter(character))
                    column = 0;
                else
                    ++column;
            }

            return column;
        }

        private static bool AllLinesBeginWithChar(StringExtension.SplitLinesEnumerable lines, char startsWith)
        {
            var index = 0;
            var enumerator = lines.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var line = enumerator.Current;
                if (index++ != 0)
                {
                    var originalText = line.TrimStart();
                    // A blank continuation line fails the check, so one empty line turns off star
                    // alignment for the whole comment.
                    if (originalText.Length == 0 || originalText[0] != startsWith)
                        return false;
                }
            }
            return true;
        }
    }
}
