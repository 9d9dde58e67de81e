/*
 * Realigns closing PHP tags with their opening tags. For each open/close pair from the code
 * comments component, it finds the close tag's line. It keeps only lines that begin with a close
 * tag and fall inside the requested line range. It then measures the visual width of the text
 * before the open tag and yields an edit that replaces the close line's leading whitespace with
 * indentation of that width. Tab size and the tabs-versus-spaces choice come from the HTML
 * language preferences, which are read once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Shell;
using static Microsoft.VisualStudio.VSConstants.VsLanguageServiceGuid;
using PHP.VisualStudio.Language.Ast;
using Span = Microsoft.VisualStudio.TextManager.Interop.TextSpan;
using VSTextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    internal class PhpTagsReformatter
    {
        #region Fields

        readonly private Microsoft.VisualStudio.TextManager.Interop.LANGPREFERENCES2 _htmlLangPref;
        readonly private PHP.VisualStudio.Language.Ast.ICodeComments _codeComments; // Ast component: <?php, ?>
        readonly private Reformatter reformatter;

        #endregion

        #region Constructors

        public PhpTagsReformatter(Reformatter reformatter, PHP.VisualStudio.Language.Ast.ICodeComments codeComments)
        {
            this.reformatter = reformatter;
            _codeComments = codeComments;
            _htmlLangPref = ShellUtils.GetLanguagePreferences(Services.GlobalProvider, HtmlLanguageService_guid);
        }

        #endregion

        #region Helper Functions

        private string GetLineSegmentFromPrimaryBuffer(int line, int column)
        {
            return reformatter.GetCompleteLine(ref line, ref column).Substring(0, column);
        }

        static private bool IsWithinRange(int number, int bottom, int top)
        {
            return number >= bottom && !(number > top);
        }

        #endregion

        /// <summary>
        /// Indents the lines of closing PHP tags within the span to match their opening tags.
        /// </summary>
        /// <param name="span"></param>
        /// <param name="linebreaks"></param>
        /// <returns></returns>
        public IEnumerable<Edit> FormatSpan(VSTextSpan span, ILineBreaks linebreaks)
        {
            // Edits are produced lazily through yield, so nothing is measured until the caller
            // enumerates the result.
            foreach (var pos in _codeComments.PhpOpenTags)
            {
                int start_line, start_column;
                TextUtils.GetLineColumnFromPosition(linebreaks, pos.Item1.Start, out start_line, out start_column);
                int end_line = TextUtils.GetLineFromPosition(linebreaks, pos.Item2.Start);

                TokenInfo? tInfo_start = GetFirstNonWhitespaceToken(end_line, Tokens.T_CLOSE_TAG);

                if (tInfo_start.HasValue && IsWithinRange(end_line, span.iStartLine, span.iEndLine))
                {
                    string line_segment = GetLineSegmentFromPrimaryBuffer(start_line, start_column);
                    int indentWidth = CountIndent((int)_htmlLangPref.uTabSize, line_segment);

                    string indentation = SmartIndent.IndentationString(_htmlLangPref.fInsertTabs != 0, (int)_htmlLangPref.uTabSize, indentWidth);
                    int end_line_position = reformatter.GetLinePosition(end_line);
                    // The edit starts at the beginning of the close tag's line and ends where the
                    // tag starts. Only the leading whitespace is replaced, and the tag itself is
                    // left in place.
                    yield return new Edit(end_line_position, tInfo_start.Value.Span.Start - end_line_position, indentation);
                }
            }
        }

        private static int CountIndent(int tabSize, string line, int column = -1)
        {
            int count = 0;
            // Each tab adds a full tabSize wherever it appears, and any other character adds one;
            // with tabSize 4, "\t  " counts 6. A column of -1 measures the whole line; otherwise
            // at most that many characters are counted.
            for (int i = 0, end = column == -1 ? line.Length : Math.Min(line.Length, column); i < end; i++)
            {
                if (line[i] == '\t')
                    count += tabSize;
                else
                    count++;
            }
            return count;
        }

        ///<summary>
        /// Returns the first non-whitespace token from the line.
        /// It is similar to VS, but we are lacking pure buffer info in this context.
        ///</summary>
        private TokenInfo? GetFirstNonWhitespaceToken(int line, Tokens token)
        {
            var tInfo = reformatter.GetNonWhitespaceTokenInfoAtLine(line, 1);
            // Null means either that the line's first non-whitespace token is a different token or
            // that none was found, and FormatSpan then skips that tag pair.
            if (tInfo.HasValue && tInfo.Value.Token == token) return tInfo;
            return null;
        }
    }
}
