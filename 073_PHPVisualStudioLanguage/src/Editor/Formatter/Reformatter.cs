/*
 * Computes indentation edits for a selected span of PHP source in the editor. A tree visitor first
 * walks the whole parsed AST and fills a per-line table with block depth, points where a line
 * should be split, groups of continuation lines whose relative layout is kept, and base indents
 * measured from where PHP code starts after an open tag or a heading. The formatter then walks the
 * selected lines in order, applies base indent changes as it reaches them, derives each line's
 * desired indentation from the table and from state carried over from the line before, and yields
 * edits that replace leading whitespace or rebuild lines that gain new line breaks. Token searches
 * over the buffer's token stream find keywords, braces and PHP tags, and positions are mapped
 * between the source snapshot and the view's buffer. When the view's content is not PHP-only, a
 * separate tag reformatter adds its edits last.
 */
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PHP.VisualStudio.Language.Classify;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using ShortPosition = Renvilia.PHP.Errors.ShortPosition;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    using PHP.VisualStudio.Language.Ast;
	using PHP.VisualStudio.Language.Nodes.Ast;
    using Renvilia.PHP.Formatter.Settings;
	using System.Diagnostics;
using Span = Renvilia.PHP.Text.Span;

	/// <summary>
	/// Helper that takes care about text reformatting.
	/// </summary>
	internal partial class Reformatter
    {
        /// <summary>
        /// Snapshot taken once in the constructor; every line text, line count and position in the
        /// formatting pass is read from it, so edits are computed against that one version of the
        /// buffer.
        /// </summary>
        readonly ITextSnapshot snapshot;
        readonly ITextView view;
        /// <summary>
        /// Token stream of the source buffer; searches go through FindTokenAt and then step through
        /// neighbouring token indexes.
        /// </summary>
        readonly TokensBuffer tokens;
        private readonly AstProvider astProvider;
        /// <summary>
        /// Parsed source unit of the current snapshot; it is null when the provider has no AST, and
        /// FormatSpanInner then yields no edits.
        /// </summary>
        private readonly SourceUnit unit;
        /// <summary>
        /// Reads the AST through the unit, so it is only dereferenced after the unit has been
        /// checked for null.
        /// </summary>
        protected GlobalCode ast => unit.Ast;

        /// <summary>
        /// Formatting options that supply tab size, indent size and the setting for leaving
        /// single-line blocks alone.
        /// </summary>
        public IFormatSettings Options { get; }

        /// <summary>
        /// Span of current format selection.
        /// </summary>
        private TextSpan reformatSpan;
        /// <summary>
        /// Actual enclosing block level.
        /// </summary>
        private int baselineIndentLevel;
        /// <summary>
        /// Desired current indentation.
        /// </summary>
        private int desiredIndent;
        /// <summary>
        /// Number of spaces at the begining of current element.
        /// </summary>
        private int actualIndent;
        /// <summary>
        /// Relative indentation in lines with attribute RelativeFormat = true.
        /// This is set in the first line of relative block.
        /// </summary>
        private int? relativeIndent = default(int?);
        /// <summary>
        /// Indent of the block enclosing the currently processed node.
        /// </summary>
        private int baselineIndent;
        /// <summary>
        /// Are we at multiline comment part?
        /// </summary>
        private bool isMultilineCommentLine;
        /// <summary>
        /// Stack of indents of enclosing blocks.
        /// </summary>
        Stack<int> baselinesIndent = new Stack<int>();
        /// <summary>
        /// Base-line column handed to CalculateIndentation for the previous line, used when a
        /// relative group records its offset on its first use.
        /// </summary>
        int previousBaseLineIndex;
        /// <summary>
        /// Offset kept per continuation group, keyed by the group's first line; recorded once and
        /// then reused so every later line of the group moves by the same amount.
        /// </summary>
        readonly Dictionary<int, int> _relativeIndent = new Dictionary<int, int>();
        /// <summary>
        /// Difference between desired and actual indent of the last computed line, minus its
        /// base-line column; SetExplicitBaseIndent adds it to the next base indent that has not yet
        /// been shifted.
        /// </summary>
        private int nextLineIndexTransformation;
        /// <summary>
        /// Base indent record currently in force; compared by reference so each record is applied
        /// only when the line table switches to a different one.
        /// </summary>
        private BaseIndentInfo actualBaseIndent;
        /// <summary>
        /// Index of the source line being formatted, read by IndentAndInsertNewLines to pick the
        /// newline string for inserted breaks.
        /// </summary>
        private int lineCursor;
        /// <summary>
        /// Comment information of the unit, handed on to the tag reformatter.
        /// </summary>
        private ICodeComments codeComments;

        /// <summary>
        /// Span of current format selection.
        /// </summary>
        public TextSpan ReformatSpan
        {
            // Set by Initialize before the visitor runs, so the visitor's zone checks see the span
            // of the current request.
            get { return this.reformatSpan; }
        }

        /// <summary>
        /// Are we at multiline comment part?
        /// </summary>
        private bool IsMultilineCommentLine
        {
            get { return this.isMultilineCommentLine; }
            set { this.isMultilineCommentLine = value; }
        }

        /// <summary>
        /// Captures the buffer's current snapshot, then looks up tokens and the AST for that
        /// buffer; if the provider has no AST the unit and comments stay null.
        /// </summary>
        internal Reformatter(ITextBuffer buffer, ITextView view, IFormatSettings options)
        {
            this.view = view;
            this.snapshot = buffer.CurrentSnapshot;
            this.Options = options;
            this.tokens = TokensProvider.GetTokens(this.snapshot.TextBuffer);
            this.astProvider = AstProvider.GetProvider(this.snapshot.TextBuffer);
            this.unit = this.astProvider.CurrentSnapshotAst?.ContainingSourceUnit;
            this.codeComments = this.unit?.GetCodeComments();
		}

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="initPos">Line/column position to start search from</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of last/first found token before initPos</returns>
        internal TextSpan GetTokenPosL(ShortPosition initPos, params Tokens[] tokens)
        {
            // Searches backwards from initPos, including the token at that position, and converts
            // the hit to a single-line editor span.
            return GetTokenPos(initPos, true, false, tokens);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="initPos">Line/column position to end search</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first found token after initPos</returns>
        internal TextSpan GetTokenPosR(ShortPosition initPos, params Tokens[] tokens)
        {
            // Searches forwards from initPos, including the token at that position.
            return GetTokenPos(initPos, false, false, tokens);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="initPos">Line/column position to end search</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first found token after initPos</returns>
        internal TokenInfo GetTokenInfoL(ShortPosition initPos, params Tokens[] tokens)
        {
            // Backward search that returns the raw token rather than an editor span.
            return GetTokenInfo(initPos, true, false, tokens);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="pos">Line/column position to end search</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first found token after initPos</returns>
        internal TokenInfo GetTokenInfoR(ShortPosition initPos, params Tokens[] tokens)
        {
            // Forward search that returns the raw token rather than an editor span.
            return GetTokenInfo(initPos, false, false, tokens);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="pos">Line/column position to end search</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first found token after initPos</returns>
        internal TokenInfo GetTokenInfoL(int pos, params Tokens[] tokens)
        {
            // Same backward search, starting from an absolute character offset instead of a line
            // and column.
            return GetTokenInfo(pos, true, false, tokens);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="pos">Line/column position to end search</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first found token after initPos</returns>
        internal TokenInfo GetTokenInfoR(int pos, params Tokens[] tokens)
        {
            // Same forward search, starting from an absolute character offset.
            return GetTokenInfo(pos, false, false, tokens);
        }
        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="initPos">Line/column position to start search from</param>
        /// <param name="reverse">Search direction</param>
        /// <param name="excludeFirstToken">Should we exclude first token on given position?</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first/last found token</returns>
        internal TextSpan GetTokenPos(ShortPosition initPos, bool reverse, bool excludeFirstToken, params Tokens[] tokens)
        {
            // The span comes back on one line with an inclusive end column, so ShortEnd of it
            // points at the token's last character.
            return ToVsTextSpanCorrected(GetTokenInfo(initPos, reverse, excludeFirstToken, tokens).Span, this.ast.ContainingSourceUnit.LineBreaks);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="pos">Line/column position to start search from</param>
        /// <param name="reverse">Search direction</param>
        /// <param name="excludeFirstToken">Should we exclude first token on given position?</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first/last found token</returns>
        internal TokenInfo GetTokenInfo(ShortPosition initPos, bool reverse, bool excludeFirstToken, params Tokens[] tokens)
        {
            // Converts line and column to a character offset with the unit's line breaks before
            // searching the token stream.
            var position = Utils.ToPosition(initPos, this.ast.ContainingSourceUnit.LineBreaks);
            return GetTokenInfo(position, reverse, excludeFirstToken, tokens);
        }

        /// <summary>
        /// Returns tokens from initial position last/first token
        /// </summary>
        /// <param name="position">Position to start search from</param>
        /// <param name="reverse">Search direction</param>
        /// <param name="excludeFirstToken">Should we exclude first token on given position?</param>
        /// <param name="tokens">Tokens to search</param>
        /// <returns>TextSpan of first/last found token</returns>
        internal TokenInfo GetTokenInfo(int position, bool reverse, bool excludeFirstToken, params Tokens[] tokens)
        {
            // Index of the token that contains the offset; the search starts there unless
            // excludeFirstToken moves it one step in the search direction.
            int position_index = this.tokens.FindTokenAt(position);
            int increment = reverse ? -1 : 1;
            if (excludeFirstToken)
                position_index += increment;
            TokenInfo token;
            // Stops when EndOfFile is reached; a matching token is returned as soon as it is met,
            // so the nearest match in the direction wins.
            while ((token = this.tokens[position_index]).Token != Tokens.EndOfFile)
            {
                for (int i = 0; i < tokens.Length; i++)
                    if (token.Token == tokens[i])
                    {
                        return token;
                    }
                position_index += increment;
            }
            // Reaching end of file without a match is treated as an error; FormatSpan catches it
            // and then yields no edits at all.
            throw new System.InvalidOperationException("Unexpected token in valid AST.");
        }

        /// <summary>
        /// Returns if position is Hmtml or not
        /// </summary>
        /// <param name="pos">Position to check</param>
        /// <returns>True if current position is Html</returns>
        internal bool IsHtml(Renvilia.PHP.Errors.ShortPosition pos)
        {
            // Converts through the snapshot, so the line and column must be valid in that
            // snapshot.
            int position = Utils.GetPointFromLineAndColumn(this.snapshot, pos.Line, pos.Column).Position;
            TokenInfo token = this.tokens[tokens.FindTokenAt(position)];
            // End of file also counts as HTML, so positions past the last token are treated as
            // outside PHP code.
            return token.Token == Tokens.T_INLINE_HTML
                || token.Token == Tokens.T_CLOSE_TAG
                || token.Token == Tokens.EndOfFile;
        }

        /// <summary>
        /// Walks from pos in the chosen direction over comments and whitespace; the first other
        /// token decides the result, true only when it is one of the given tokens, with its span
        /// returned in tag.
        /// </summary>
        private bool IsElementAfterTag(ref ShortPosition pos, out TextSpan tag, bool reverse, bool excludeFirst, params Tokens[] tokens)
        {
            tag = default(TextSpan);
            // An invalid position answers false with a default span, so callers need no check of
            // their own.
            if (!pos.IsValid)
                return false;

            var position = Utils.ToPosition(pos, this.ast.ContainingSourceUnit.LineBreaks);
            int position_index = this.tokens.FindTokenAt(position);
            int increment = reverse ? -1 : 1;
            if (excludeFirst)
                position_index += increment;
            TokenInfo token;
            while ((token = this.tokens[position_index]).Token != Tokens.EndOfFile)
            {
                if (!token.IsComment && !token.IsWhitespace)
                {
                    for (int i = 0; i < tokens.Length; i++)
                        if (token.Token == tokens[i])
                        {
                            tag = ToVsTextSpanCorrected(token.Span, this.ast.ContainingSourceUnit.LineBreaks);
                            return true;
                        }

                    // The first significant token is not a wanted tag, so the element is not
                    // adjacent to it.
                    return false;
                }
                position_index += increment;
            }
            return false;
        }

        internal bool IsFirstElementAfterPhpOpenTag(ShortPosition pos, out TextSpan openTagPos)
        {
            // Looks backwards and skips the token at pos itself, so the element's own first token
            // is not tested; true when only whitespace or comments lie between it and an open tag.
            return IsElementAfterTag(
                ref pos,
                out openTagPos,
                true,
                true,
                Tokens.T_OPEN_TAG,
                Tokens.T_OPEN_TAG_WITH_ECHO);
        }

        internal bool IsLastElementBeforePhpCloseTag(ShortPosition pos, out TextSpan closeTagPos)
        {
            // Looks forwards from pos including the token there, skipping whitespace and comments,
            // and reports whether a close tag comes next.
            return IsElementAfterTag(
                ref pos,
                out closeTagPos,
                false,
                false,
                Tokens.T_CLOSE_TAG);
        }

        /// <summary>
        /// Converts an offset span to a one-line editor span with an inclusive end; a token at
        /// column 4 with length 5 gives start index 4 and end index 8.
        /// </summary>
        static TextSpan ToVsTextSpanCorrected(Span span, ILineBreaks lines)
        {
            var pos = Utils.ToShortPosition(span.Start, lines);
            return new TextSpan
            {
                iStartLine = pos.Line,
                iStartIndex = pos.Column,
                iEndLine = pos.Line,
                iEndIndex = pos.Column + span.Length - 1
            };
        }

        /// <summary>
        /// Start of an editor span as line and column.
        /// </summary>
        static ShortPosition ShortStart(TextSpan span)
        {
            return new ShortPosition(span.iStartLine, span.iStartIndex);
        }

        /// <summary>
        /// End of an editor span as line and column; for spans built by ToVsTextSpanCorrected this
        /// is the token's last character.
        /// </summary>
        static ShortPosition ShortEnd(TextSpan span)
        {
            return new ShortPosition(span.iEndLine, span.iEndIndex);
        }

        /// <summary>
        /// Gets postion where control block starts from
        /// </summary>
        /// <param name="elementPos">Position of last element</param>
        /// <returns></returns>
        internal ShortPosition GetBlockStartPos(ShortPosition initPos)
        {
            //searching the keyword starting the block
            TokenInfo token_info = GetTokenInfoR(initPos, Tokens.T_IF, Tokens.T_WHILE, Tokens.T_SWITCH, Tokens.T_FOR, Tokens.T_FOREACH, Tokens.T_ELSE, Tokens.T_ELSEIF, Tokens.T_CASE, Tokens.T_DEFAULT);
            //keywords without parenthesized heading
            if (token_info.Token == Tokens.T_ELSE || token_info.Token == Tokens.T_CASE || token_info.Token == Tokens.T_DEFAULT)
            {
                // For else, case and default the block starts at the first colon, open brace or
                // semicolon after the keyword, since there is no parenthesized heading to skip.
                Span elsePos = token_info.Span;
                //searching for control brace start
                Span preOpenBrace = GetTokenInfoR(elsePos.End, Tokens.T_COLON, Tokens.T_OPEN_CURLY_BRACES, Tokens.T_SEMI).Span;
                // Position of that colon, brace or semicolon, which VisitSwitchItem uses as the
                // case start.
                return Utils.ToShortPosition(preOpenBrace.Start, this.snapshot);
            }

            // For keywords with a heading, the next open parenthesis after the keyword is matched
            // to its closing pair.
            Span end = token_info.Span;
            // Finds the first open parenthesis after the keyword so the brace matcher can pair it.
            Braces.BraceInfo match = Braces.BraceMatchHelper.GetBraceInfo(GetTokenInfoR(end.End, Tokens.T_OPEN_BRACES));

            //getting the end of the heading parentheses
            Span start = Braces.BraceMatchHelper.GetPairExtent(tokens, match);
            // When the pair is found, the block starts at the first colon or open brace after the
            // closing parenthesis; for "if ($a) {" that is the brace.
            if (start.IsValid)
            {
                Span begin = GetTokenInfoR(start.End, Tokens.T_COLON, Tokens.T_OPEN_CURLY_BRACES).Span;
                return Utils.ToShortPosition(begin.Start, this.snapshot);
            }

            //fail case
            return ShortPosition.Invalid;
        }
        /// <summary>
        /// Gets last position of the control block
        /// </summary>
        /// <param name="lastElementPos">Position of last element in block</param>
        /// <returns>Last position of last block</returns>
        internal ShortPosition GetBlockEndPos(ShortPosition lastElementPos)
        {
            // Skips the token at lastElementPos and returns the end of the next else, elseif, end
            // keyword or closing brace, which closes the block of that last element.
            return ShortEnd(GetTokenPos(lastElementPos, false, true,
                Tokens.T_ELSE, Tokens.T_ELSEIF, Tokens.T_ENDIF, Tokens.T_ENDWHILE, Tokens.T_ENDSWITCH, Tokens.T_ENDFOR,
                Tokens.T_ENDFOREACH, Tokens.T_CLOSE_CURLY_BRACES));
        }

        /// <summary>
        /// Returns the kind of the xth non-whitespace token on the line; with no such token it
        /// returns T_ECHO, which matches none of the tokens IsEndBlock checks for.
        /// </summary>
        public Tokens GetNonWhiteSpaceTokenAtLine(int line, int xth)
        {
            TokenInfo? result = GetNonWhitespaceTokenInfoAtLine(line, xth);
            if (result != null)
                return result.Value.Token;
            return Tokens.T_ECHO;
        }

        /// <summary>
        /// Counts non-whitespace tokens from the start of the line, 1-based, so xth = 2 on "else:"
        /// gives the colon; comments count as tokens. Returns null when the line has fewer such
        /// tokens.
        /// </summary>
        public TokenInfo? GetNonWhitespaceTokenInfoAtLine(int line, int xth = 1)
        {
            int line_first_char_pos = Utils.GetPointFromLineAndColumn(this.snapshot, line, 0);
            int first_token_index = tokens.FindTokenAt(line_first_char_pos);
            // The loop stops at the first token on another line or at end of file.
            for (int i = first_token_index; tokens[i].Token != Tokens.EndOfFile && tokens[i].Line == line; i++)
            {
                TokenInfo t = tokens[i];
                if (!t.IsWhitespace && --xth == 0)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Determines if line is end block statement
        /// </summary>
        /// <param name="lineIndex">Index of checked line</param>
        /// <returns>True if line is end block statment</returns>
        internal bool IsEndBlock(int lineIndex)
        {
            // A line ends a block when it starts with a closing brace or one of the end keywords.
            Tokens tokenAtLine = GetNonWhiteSpaceTokenAtLine(lineIndex, 1);
            switch (tokenAtLine)
            {
                case Tokens.T_CLOSE_CURLY_BRACES:
                case Tokens.T_ENDSWITCH:
                case Tokens.T_ENDIF:
                case Tokens.T_ENDWHILE:
                case Tokens.T_ENDFOR:
                case Tokens.T_ENDFOREACH:
                    return true;
            }
            // An else or elseif line is treated as ending a block only when its second token is a
            // colon; "elseif ($x):" has an open parenthesis second and so is not.
            if (tokenAtLine == Tokens.T_ELSE || tokenAtLine == Tokens.T_ELSEIF)
            {
                if (GetNonWhiteSpaceTokenAtLine(lineIndex, 2) == Tokens.T_COLON)
                    return true;
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Offset of the line's start in the token source text.
        /// </summary>
        public int GetLinePosition(int line)
        {
            return Utils.GetLineSpan(this.tokens.Source, line).Start;
        }

        /// <summary>
        /// Column of a token, measured from the start of its own line in the token source text.
        /// </summary>
        public int GetColumn(TokenInfo t)
        {
            Span lineSpan = Utils.GetLineSpan(this.tokens.Source, t.Line);
            int tknStart = t.Span.Start;
            return tknStart - lineSpan.Start;
        }

        /// <summary>
        /// From the given position walks backwards on the same line until an open tag or the line
        /// start, remembering the last non-whitespace token seen, which is the earliest PHP element
        /// before the position.
        /// </summary>
        private int GetColumnIndexForFirstElementAfterPhpOpenTagOnThisLine(int line, int column)
        {
            var position = Utils.ToPosition(new ShortPosition(line, column), this.ast.ContainingSourceUnit.LineBreaks);
            int tokenIndex = tokens.FindTokenAt(position);
            TokenInfo token;
            TokenInfo? result = null;
            while ((token = tokens[tokenIndex]).Token != Tokens.EndOfFile)
            {
                if (line != token.Line)
                    break;
                if (token.Token == Tokens.T_OPEN_TAG || token.Token == Tokens.T_OPEN_TAG_WITH_ECHO)
                    break;
                if (!token.IsWhitespace)
                    result = token;
                // Moving to lower indexes means the last remembered token is the leftmost one
                // after the open tag.
                tokenIndex--;
            }
            if (result != null)
            {
                // The column is mapped into the view buffer because CountBaseIndentation measures
                // the line text read from the view.
                var max_column = GetColumn(result.Value);
                var viewPosition = MapToViewBuffer(line, max_column);
                if (viewPosition != null)
                {
                    return viewPosition.Value.Column;
                }
                // An unmappable column, or no element at all, yields 0, so the whole line is then
                // measured.
                return 0;
            }
            return 0;
        }

        /// <summary>
        /// Measures the visual width of the line up to the first PHP element after an open tag on
        /// it, which is the column PHP code on this line starts at.
        /// </summary>
        private int CountBaseIndentationWithPhpBlock(int line, int column)
        {
            var phpOpenTagEnding = GetColumnIndexForFirstElementAfterPhpOpenTagOnThisLine(line, column);
            var lineToCount = GetCompleteLine(ref line, ref column);
            return CountBaseIndentation(lineToCount, phpOpenTagEnding);
        }

        /// <summary>
        /// Sums widths of the characters before column, or of the whole line when column is -1;
        /// tabs count as the tab size, any other character as 1. With tab size 4, "\t&lt;?php " up
        /// to column 7 gives 10.
        /// </summary>
        private int CountBaseIndentation(string line, int column = -1)
        {
            var result = 0;
            var max = column == -1 ? line.Length : Math.Min(line.Length, column);
            for (var index = 0; index < max; index++)
            {
                var voidChar = line[index];
				if (voidChar == '\t')
					result += Options.TabSize();
                else
                    result += 1; // Calculate single space
            }

            return result;
        }

        /// <summary>
        /// Maps the position into the view buffer and, on success, rewrites line and column to view
        /// coordinates and returns the view's line text; otherwise returns the snapshot's line
        /// unchanged.
        /// </summary>
        public string GetCompleteLine(ref int line, ref int column)
        {
            var tmp = MapToViewBuffer(line, column);
            if (tmp != null)
            {
                line = tmp.Value.Line;
                column = tmp.Value.Column;
                return Utils.GetLine(view.TextBuffer.CurrentSnapshot, line);
            }

            return Utils.GetLine(this.snapshot, line);
        }

        /// <summary>
        /// With countWithBlock the width is measured up to the first PHP element after an open tag;
        /// otherwise up to the given column of the mapped line.
        /// </summary>
        private int CountBaseIndentation(int line, int column, bool countWithBlock = false)
        {
            var result = 0;
            if (countWithBlock)
                result = CountBaseIndentationWithPhpBlock(line, column);
            else
            {
                var tmpLine = GetCompleteLine(ref line, ref column);
                result = CountBaseIndentation(tmpLine, column);
            }

            return result;
        }

        /// <summary>
        /// Reads the line from the source snapshot and measures its leading indentation.
        /// </summary>
        private int GetLineIndentation(int line, out int index)
        {
            var lineText = Utils.GetLine(this.snapshot, line);
            return GetLineIndentation(lineText, out index);
        }

        /// <summary>
        /// Counts only leading spaces and tabs; index ends at the first other character. With tab
        /// size 4, "\t  x" gives 6 and index 3.
        /// </summary>
        private int GetLineIndentation(string line, out int index)
        {
            var i = 0;
            for (index = 0; index < line.Length; index++)
            {
                if (line[index] == ' ')
                    i += 1;
                else if (line[index] == '\t')
                    i += Options.TabSize();
                else
                    break;
            }

            return i;
        }

        /// <summary>
        /// A line inside a multi-line comment gets one extra column so its leading star lines up
        /// under the star of the comment opener.
        /// </summary>
        private string GetIndent(int indent)
        {
            if (IsMultilineCommentLine)
                indent += 1;

            // Zero or negative indents produce an empty string, which removes all leading
            // whitespace.
            return indent > 0
                ? SmartIndent.IndentationString(this.view.Options, indent)
                : string.Empty;
        }

        /// <summary>
        /// Maps a snapshot offset up into the view's text buffer; null when the buffer graph gives
        /// no such point.
        /// </summary>
        private SnapshotPoint? MapToViewBuffer(int position)
        {
            return this.view.BufferGraph.MapUpToBuffer(new SnapshotPoint(this.snapshot, position), PointTrackingMode.Positive, PositionAffinity.Predecessor, view.TextBuffer);
        }

        /// <summary>
        /// Line and column in the source snapshot mapped to line and column in the view buffer, or
        /// null when unmappable.
        /// </summary>
        internal ShortPosition? MapToViewBuffer(int line, int column)
        {
            var startPos = Utils.GetPointFromLineAndColumn(this.snapshot, line, column);
            var tmp = MapToViewBuffer(startPos);
            if (tmp == null)
                return null;

            return Utils.ToShortPosition(tmp.Value, view.TextBuffer.CurrentSnapshot);
        }

        /// <summary>
        /// Determines whether the editor holds only PHP code.
        /// </summary>
        internal bool IsPhpOnly()
        {
            // True only when the view's content type is of the type named by the literal;
            // otherwise tag-level formatting is also run.
            return this.view.TextDataModel.ContentType.IsOfType("Phalanger");
        }

        /// <summary>
        /// Gets new line string for given line in original or view buffer
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private string GetNewLineString(int line)
        {
            // The line number is clamped at the lower end to 0, and the line's start is mapped
            // into the view to ask the editor for the newline used there.
            ITextSnapshotLine tmp = this.snapshot.GetLineFromLineNumber(Math.Min(Math.Max(line, 0), snapshot.LineCount));
            var pointInView = MapToViewBuffer(tmp.Start.Position);
            // An unmappable point falls back to a default snapshot point.
            return EditorOperations.GetNewLineCharacter(view, pointInView ?? new SnapshotPoint());
        }

        /// <summary>
        /// True when the first non-whitespace character is a star; a blank or empty line gives
        /// false.
        /// </summary>
        private static bool BeginsWithStar(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                if (!char.IsWhiteSpace(line[i]))
                    return line[i] == '*';
            }

            return false;
        }

        /// <summary>
        /// True for empty strings and strings of only whitespace.
        /// </summary>
        private static bool IsBlankLine(string lineText)
        {
            foreach (char c in lineText)
            {
                if (!char.IsWhiteSpace(c))
                    return false;
            }

            return true;
        }

        private int SkipPreceedingBlankLines(int lineIndex, out string baselineText)
        {
            while (lineIndex > 0)
            {
                lineIndex--;
                string text = Utils.GetLine(this.snapshot, lineIndex);
                if (!IsBlankLine(text))
                {
                    baselineText = text;
                    return lineIndex;
                }
            }

            baselineText = Utils.GetLine(this.snapshot, lineIndex);
            return lineIndex;
        }

        /// <summary>
        /// Returns the index of the first token that lies on a later line than the given token.
        /// </summary>
        internal int MoveToTheNextLine(int tokenIndex)
        {
            TokenInfo token = this.tokens[tokenIndex];
            int line = token.Line;
            int index = tokenIndex + 1;
            while ((token = this.tokens[index]).Token != Tokens.EndOfFile)
            {
                if (token.Line != line)
                    return index;
                index++;
            }
            // No token on a later line before end of file is treated as an error.
            throw new System.InvalidOperationException("There isn't a line of text");
        }

        /// <summary>
        /// Gets calculated text of formatting result
        /// </summary>
        /// <param name="span">Span to reformat</param>
        /// <returns>Formatted text</returns>
        public IEnumerable<Edit> FormatSpan(TextSpan span) {
            // Forces the lazy sequence into a list inside the try, so exceptions thrown while
            // computing edits are handled here and an empty result is returned.
            try
			{
                return FormatSpanInner(span).ToList();
            }
            catch (Exception e)
			{
                e.HandleException();
                return EmptyArray<Edit>.Instance;
			}
        }

        IEnumerable<Edit> FormatSpanInner(TextSpan span)
        {
			// Without an AST no edits are produced.
			if (this.unit != null && this.ast != null)
			{
                // A source with a parse error yields no edits, since block positions would rest on
                // an incomplete tree.
                if (astProvider.GetErrors(AstProvider.ErrorSource.Parsing).Has(Renvilia.PHP.Errors.FatalErrors.SyntaxError.Id))
                {
                    yield break;
                }

                int block;

				bool handled = false;
				var lineBreaks = this.ast.ContainingSourceUnit.LineBreaks;

				// Runs the indent visitor over the whole AST and gets the per-line table; it also
				// records the requested span used by the visitor's zone checks.
				LineInfo[] lines = Initialize(ref span);

				// Lines past the snapshot's end are never visited.
				int maxLine = Math.Min(this.snapshot.LineCount - 1, span.iEndLine);
				int calculatedIndent;
				for (int i = span.iStartLine; i <= maxLine; i++)
				{
                    // Kept in a field so IndentAndInsertNewLines can choose the newline string for
                    // this line.
                    lineCursor = i;
                    string line = Utils.GetLine(this.snapshot, i);
					// Base indent changes are applied before the empty-line check, so a change
					// recorded on an empty line still takes effect for later lines.
					SetExplicitBaseIndent(ref lines[i]);

					if (line.Length == 0)
						continue;

					// Reset per line; only a comment line whose text starts with a star turns it
					// back on.
					IsMultilineCommentLine = false;
					handled = false;

					var position = Utils.GetPointFromLineAndColumn(this.snapshot, i, 0).Position;
					// The token at the line's first character decides whether the line is left
					// untouched.
					var token = this.tokens[this.tokens.FindTokenAt(position)];
					switch (token.Token)
					{
						// Lines starting inside inline HTML or at a PHP open tag keep their
						// indentation.
						case Tokens.T_INLINE_HTML:
							handled = true;
							break;
						case Tokens.T_OPEN_TAG:
						case Tokens.T_OPEN_TAG_WITH_ECHO:
							handled = true;
							break;
						// A comment line starting with a star is inside a multi-line comment and
						// gets the one-column extra alignment from GetIndent.
						case Tokens.T_COMMENT:
						case Tokens.T_DOC_COMMENT:
							if (BeginsWithStar(line))
								IsMultilineCommentLine = true;
						break;
						// Leading whitespace followed first by a close tag leaves the line as it
						// is.
						case Tokens.T_WHITESPACE:
							if (GetNonWhiteSpaceTokenAtLine(i,1) == Tokens.T_CLOSE_TAG)
								handled = true;
							break;
						case Tokens.T_CLOSE_TAG:
							handled = true;
							break;
					}

					// Continuation lines of heredocs and string literals are never reindented,
					// since leading whitespace there is part of the string.
					if (token.Category == TokenCategory.Heredoc || token.Category == TokenCategory.StringLiteral)
						handled = true;

					if (!handled)
						calculatedIndent = CalculateIndentation(line, lines[i], out block, 0);
					else {
						block = -1;
						calculatedIndent = -1;
						// An untouched line passes no transformation on to the next base indent.
						this.nextLineIndexTransformation = 0;
                    }

                    TextSpan lineSelection = new TextSpan() {
                        iStartLine = i,
                        iEndLine = i,
                        iStartIndex = 0
                    };

                    // Lines with recorded cuts are rebuilt whole, because inserted breaks change
                    // the text after the indentation too.
                    if (lines[i].newLineCuts != null)
                    {
                        var result = IndentAndInsertNewLines(line, ref lines[i], calculatedIndent, block);
                        lineSelection.iEndIndex = line.Length;

                        var outerSpan = Utils.ToSpan(lineBreaks, lineSelection);
                        yield return new Edit(outerSpan.Start, outerSpan.Length, result);
                    }
                    else if (calculatedIndent != -1)
                    {
                        // Only the leading whitespace is replaced; block counts characters of
                        // indentation, so tabs count as one character here.
                        lineSelection.iEndIndex = Math.Max(0, block);
                        var outerSpan = Utils.ToSpan(lineBreaks, lineSelection);
                        // The edit turns the old indentation into the computed one.
                        yield return new Edit(outerSpan.Start, outerSpan.Length, GetIndent(calculatedIndent));
                    }
                }

				// Edits for PHP open and close tags are produced after all line edits, from the
				// same span.
				if (!IsPhpOnly()) {
					var phpReformatter = new PhpTagsReformatter(this, codeComments);

					foreach (var formattedText in phpReformatter.FormatSpan(span, this.ast.ContainingSourceUnit.LineBreaks))
						yield return formattedText;
				}
			}
		}

        /// <summary>
        /// Enables any of block will get new explicid base indent.
        /// In the case that line has not base indent, previous is set.
        /// </summary>
        /// <param name="line"></param>
        protected void SetExplicitBaseIndent(ref LineInfo line)
        {
            // Acts only when the line's record differs by reference from the current one, so lines
            // sharing a record apply it once.
            if (this.actualBaseIndent != line.BaseIndent)
            {
                this.actualBaseIndent = line.BaseIndent;
                // A line without a record keeps the baseline values already in force.
                if (this.actualBaseIndent == null)
					return;

                bool transformed = this.actualBaseIndent.Transformed;
                // The pending transformation is added to the record once; the flag stops a second
                // shift when the same record is met again through another line or cut.
                if (!transformed)
                {
                    this.actualBaseIndent.BaseIndent += this.nextLineIndexTransformation;
                    this.actualBaseIndent.Transformed = true;
                }

                this.baselineIndent = actualBaseIndent.BaseIndent;
                // Block level is converted to columns so CalculateIndentation can subtract the
                // depth already covered by the base indent.
                this.baselineIndentLevel = actualBaseIndent.BlockLevel * Options.IndentSize();
			}
        }

        /// <summary>
        /// Returns the nearest record at or above the given line, or null when no line up to the
        /// top has one.
        /// </summary>
        private static BaseIndentInfo GetPreviousBaseIndentInfo(ref LineInfo[] lines, int line)
        {
            while (line >= 0)
            {
                if (lines[line].BaseIndent != null)
                    return lines[line].BaseIndent;
                line -= 1;
            }

            return null;
        }

        /// <summary>
        /// Stores the span first, because the visitor reads ReformatSpan during its walk.
        /// </summary>
        private LineInfo[] Initialize(ref TextSpan span)
        {
            this.reformatSpan = span;
            // The whole AST is visited, not just the span, since indentation of a line depends on
            // the blocks enclosing it.
            var visitor = new IndentVisitor(this, this.ast.ContainingSourceUnit.LineBreaks);
            visitor.VisitGlobalCode(this.ast);
            var lines = visitor.Lines;

            // Running state is reset before the per-line pass.
            this.actualIndent = 0;
            this.relativeIndent = 0;
            return lines;
        }

        /// <summary>
        /// Column from which a region's indentation is counted, with the block level it corresponds
        /// to; instances are shared between lines, so changes to one are seen by every line that
        /// points at it.
        /// </summary>
        protected class BaseIndentInfo
        {
            /// <summary>
            /// Shared instance with all values zero and not yet shifted.
            /// </summary>
            public static readonly BaseIndentInfo Default = new BaseIndentInfo { Line = 0, BlockLevel = 0, BaseIndent = 0, Transformed = false };
            public int Line;
            public int BaseIndent;
            public int BlockLevel;
            public bool Transformed;
        }

        /// <summary>
        /// One entered block: its span, its parent block, the base indent in force for it and the
        /// first line of its heading.
        /// </summary>
        protected class BlockInfo
        {
            public BaseIndentInfo BaseIndent;
            public int FirstLineOfHeading;
            public TextSpan Position;
            public BlockInfo Parent;

            private int? level;
            /// <summary>
            /// Depth counted by following parents and cached on first read; a block whose parent
            /// has a parent gives 2.
            /// </summary>
            public int Level
            {
                get
                {
                    if (level != null)
                        return level.Value;

                    level = 0;

                    var _p = Parent;
                    while (_p != null)
                    {
                        _p = _p.Parent;
                        this.level += 1;
                    }

                    return level.Value;
                }
            }
        }

        /// <summary>
        /// Replaces the line's indentation, then for each cut in column order inserts a newline and
        /// reindents the text that follows it; lengthAdded maps an original column to its place in
        /// the growing builder.
        /// </summary>
        protected string IndentAndInsertNewLines(string line, ref LineInfo lineInfo, int calculatedIndent, int index)
        {
            StringBuilder lineWithNewLines = new StringBuilder(line);

            int lengthAdded = 0;
            string indent;
            if (calculatedIndent != -1)
            {
                indent = GetIndent(calculatedIndent);
                // index is the length of the old indentation, which is removed before the new one
                // is inserted.
                lineWithNewLines.Remove(0, index);
                lineWithNewLines.Insert(0, indent);
                lengthAdded = indent.Length - index;
            }

            // Cuts are keyed by column in the original line and come in ascending order, so adding
            // lengthAdded to a key always gives its current place in the builder.
            foreach (var newLineCut in lineInfo.newLineCuts)
            {
                var newLineInfo = newLineCut.Value;
                // A cut can carry its own base indent, applied before its segment is indented.
                SetExplicitBaseIndent(ref newLineInfo);
                var newLine = GetNewLineString(lineCursor == 0 ? 0 : lineCursor - 1);
                // Example: with four spaces added at the start and a cut key of 6, the newline
                // goes in at 10; with a two-character newline the next segment starts at 12.
                lineWithNewLines.Insert(newLineCut.Key + lengthAdded, newLine);

                lengthAdded += newLine.Length; // if we inserting new line, all we did before becomed inaccurate and we need to update our added length
                // Text from the break to the end of the builder is measured as if it were a line
                // of its own.
                var positionInNewLine = lineWithNewLines.ToString(newLineCut.Key + lengthAdded, lineWithNewLines.Length - (newLineCut.Key + lengthAdded));

                // The cut's column is passed as base-line column, so the carried-over
                // transformation accounts for the text left before the break.
                calculatedIndent = CalculateIndentation(positionInNewLine, newLineCut.Value, out index, newLineCut.Key);

                if (calculatedIndent != -1)
                {
                    indent = GetIndent(calculatedIndent);
                    // The segment's old leading whitespace is swapped for the computed indent, and
                    // the offset updated by the change in length.
                    lineWithNewLines.Remove(newLineCut.Key + lengthAdded, index);
                    lineWithNewLines.Insert(newLineCut.Key + lengthAdded, indent);
                    lengthAdded += indent.Length - index;
                }
            }

            return lineWithNewLines.ToString();
        }

        /// <summary>
        /// Returns the indentation column the line should have, or -1 when it already has it;
        /// indentationIndex receives the length of the existing leading whitespace. It reads and
        /// updates state that the previous call left behind, so lines must be processed in order.
        /// </summary>
        protected int CalculateIndentation(string line, LineInfo lineInfo, out int indentationIndex, int baseLineIndex = 0)
        {
            indentationIndex = -1;
            if (line.Length > 0)
            {
                // Lines in a continuation group keep their own layout and are shifted by one
                // offset for the whole group.
                if (lineInfo.IndentRelativeToPrevious)
                {
                    if (!_relativeIndent.ContainsKey(lineInfo.IndentRelativeToLine))
                    {
                        // The offset is recorded from the previous line's state when the group is
                        // first met: desired minus actual indent of that line, corrected by its
                        // base-line column.
                        this._relativeIndent[lineInfo.IndentRelativeToLine] = this.desiredIndent - (this.actualIndent + this.previousBaseLineIndex);
                    }

                    this.relativeIndent = this._relativeIndent[lineInfo.IndentRelativeToLine];
                    this.actualIndent = GetLineIndentation(line, out indentationIndex);

                    // Example: offset 4 and current indent 2 give 6, so the line moves by as much
                    // as the group's first line did.
                    this.desiredIndent = this.actualIndent + this.relativeIndent.Value;
                    previousBaseLineIndex = baseLineIndex;
                }
                else
                {
                    actualIndent = GetLineIndentation(line, out indentationIndex);
                    // Example: base indent 4, indentation level 2, indent size 4 and base block
                    // level 1 (4 columns) give 4 + 8 - 4 = 8.
                    desiredIndent = this.baselineIndent + (lineInfo.Indentation * Options.IndentSize() - this.baselineIndentLevel);
                    previousBaseLineIndex = baseLineIndex;
                }

                // Passed on so that the next base indent met is shifted by how far this line
                // moves.
                nextLineIndexTransformation = desiredIndent - actualIndent - baseLineIndex;
                if (actualIndent != desiredIndent)
                    return desiredIndent;
            }

            // Comment lines inside a multi-line comment always return a value, even when the
            // indent is right, since GetIndent then adds one column for the star.
            return IsMultilineCommentLine ? desiredIndent : -1;
        }

        /// <summary>
        /// Formatting facts for one line or for a segment after a cut. As a struct it is copied on
        /// read, so changes are written back through ref or by storing the changed copy again.
        /// </summary>
        protected struct LineInfo
        {
            public static readonly LineInfo Empty = new LineInfo();
            /// <summary>
            /// Block depth; multiplied by the indent size in CalculateIndentation.
            /// </summary>
            public int Indentation;
            public IndentState IndentRelativeToPreviousState;
            /// <summary>
            /// First line of the continuation group, used as the key of the group's recorded
            /// offset.
            /// </summary>
            public int IndentRelativeToLine;
            /// <summary>
            /// Columns after which a line break is inserted, mapped to the facts for the segment
            /// that starts there; sorted so segments are handled left to right.
            /// </summary>
            public SortedDictionary<int, LineInfo> newLineCuts;
            public BaseIndentInfo BaseIndent;
            public BlockInfo Block;
            /// <summary>
            /// The group's first line is laid out normally; only later lines of the group move by
            /// its offset.
            /// </summary>
            public bool IndentRelativeToPrevious { get { return IndentRelativeToPreviousState == IndentState.UserPartLine || IndentRelativeToPreviousState == IndentState.UserPartLastLine; } }

            internal enum IndentState
            {
                Default,
                UserPartFirstLine,
                UserPartLine,
                UserPartLastLine,
                SkipUserPart
            }
        }

        /// <summary>
        /// Walks the AST and records, for every line, block depth, cuts and continuation groups;
        /// nested block spans are kept on a stack while their contents are visited.
        /// </summary>
        private abstract class BaseIndentVisitor : TreeVisitor
        {
            /// <summary>
            /// Span of the innermost entered block, or a default span at top level.
            /// </summary>
            protected TextSpan ActualBlockPosition { get { if (this.blocks.Count == 0) return default(TextSpan); return this.blocks.Peek().Position; } }
            protected BlockInfo ActualBlockInfo { get { if (this.blocks.Count == 0) return null; return this.blocks.Peek(); } }
            /// <summary>
            /// Current nesting depth, raised by EnterBlock and lowered by LeaveBlock.
            /// </summary>
            private int block;
            private readonly Reformatter reformatter;
            /// <summary>
            /// Span last passed to SetUserPart, read by EnterBlock to know where the block's
            /// heading began.
            /// </summary>
            private TextSpan heading;

            /// <summary>
            /// Span of the block left most recently; starts invalid.
            /// </summary>
            private TextSpan previousBlockPos = Utils.InvalidSpan;
            private Stack<BlockInfo> blocks = new Stack<BlockInfo>();

            /// <summary>
            /// True while the element being visited is the first in its block; set by EnterBlock
            /// and by the list visitors.
            /// </summary>
            protected bool firstElementInBlock;
            /// <summary>
            /// Last visited non-expression element and last of those not in HTML; they differ right
            /// after an HTML element.
            /// </summary>
            protected IAstNode previousElement, previousNonHtmlElement;

            protected abstract Span GetPosition(IAstNode node);

            /// <summary>
            /// Whether <paramref name="node"/> starts in inline HTML (outside the PHP code).
            /// </summary>
            protected bool IsHtml(IAstNode node) => this.reformatter.IsHtml(GetPosition(node).Start.ToShortPosition(this.linebreaks));
            /// <summary>
            /// Runs Bake before handing out the table.
            /// </summary>
            public LineInfo[] Lines { get { Bake(); return this.lines; } }

            protected LineInfo[] lines;
            protected readonly ILineBreaks linebreaks;

            /// <summary>
            /// Create new indent visitor and builder.
            /// </summary>
            /// <param name="reformatter">Owning reformatter</param>
            /// <param name="linebreaks">Line breaks of the source code</param>
            public BaseIndentVisitor(Reformatter reformatter, ILineBreaks linebreaks)
            {
                // One entry per line: line break count plus one.
                this.lines = new LineInfo[linebreaks.Count + 1];
                this.reformatter = reformatter;
                this.linebreaks = linebreaks;
            }

            /// <summary>
            /// Changes indentation by matching indentation in given interval
            /// </summary>
            /// <param name="startLine">Heading line of a block</param>
            /// <param name="endLine">Last line with element in block.</param>
            void Indent(int startLine, int endLine)
            {
                bool outdent = reformatter.IsEndBlock(endLine);

                for (int i = startLine + 1; i <= endLine; i++)
                {
                    // Inner blocks are left before outer ones, so taking the maximum keeps the
                    // deeper value already set for their lines.
                    this.lines[i].Indentation = Math.Max(lines[i].Indentation, block - ((i == endLine && outdent) ? 1 : 0));
                    this.lines[i].Block = this.ActualBlockInfo;
                }
            }

            protected virtual void Bake() { }

            /// <summary>
            /// Pushes the new lines from given position to new line
            /// </summary>
            /// <param name="line"></param>
            /// <param name="col"></param>
            protected virtual void PushToNewLineFrom(int line, int col, bool outdent = false)
            {
                // Records a line break after column col, keyed by col + 1.
                if (lines[line].newLineCuts == null)
                    lines[line].newLineCuts = new SortedDictionary<int, LineInfo>();

                // do not override existing cut
                if (lines[line].newLineCuts.ContainsKey(col + 1))
                    return;

                // Outdented cuts sit one level lower, never below zero, so a closing brace moved
                // to its own line aligns with the heading.
                LineInfo newLineInfo = new LineInfo {
                    Indentation = !outdent ? this.block : Math.Max(0, this.block - 1),
                    IndentRelativeToPreviousState = lines[line].IndentRelativeToPreviousState == LineInfo.IndentState.UserPartFirstLine || lines[line].IndentRelativeToPreviousState == LineInfo.IndentState.UserPartLine ? LineInfo.IndentState.UserPartLine : LineInfo.IndentState.Default,
                    Block = this.ActualBlockInfo
                };
                lines[line].newLineCuts.Add(col + 1, newLineInfo);
            }

            protected Reformatter Reformatter
            {
                get { return this.reformatter; }
            }

            protected int BlockLevel
            {
                get
                {
                    return this.block;
                }
            }

            protected TextSpan Heading
            {
                get
                {
                    return this.heading;
                }
            }

            protected TextSpan PreviousBlockPosition
            {
                get
                {
                    return this.previousBlockPos;
                }
            }

			/// <summary>
			/// Enters a new block.
			/// </summary>
			/// <param name="startpos">Block start position.</param>
			/// <param name="endpos">Block end position.</param>
			protected void EnterBlock(int startpos, int endpos)
			{
                // Offsets are turned into line and column with the source's line breaks before the
                // block is entered.
                TextUtils.GetLineColumnFromPosition(this.linebreaks, startpos, out int startLine, out int startColumn);
                ShortPosition blockPositionStart = new ShortPosition(startLine, startColumn);


                TextUtils.GetLineColumnFromPosition(this.linebreaks, endpos, out int endLine, out int endColumn);
                ShortPosition blockPositionEnd = new ShortPosition(endLine, endColumn);

                EnterBlock(blockPositionStart, blockPositionEnd.Line, blockPositionEnd.Column);
			}

            protected void EnterBlock(ShortPosition blockPosition, int lastLine, int lastColumn)
			{
                EnterBlock(new TextSpan
				{
					iStartLine = blockPosition.Line,
					iStartIndex = blockPosition.Column,
					iEndLine = lastLine,
					iEndIndex = lastColumn
				});
			}

            /// <summary>
            /// Pushes the new block with the current one as parent and raises the depth; the next
            /// element visited counts as first in the block.
            /// </summary>
            protected virtual void EnterBlock(TextSpan blockPosition)
			{
				var blockInfo = new BlockInfo { Position = blockPosition, Parent = this.ActualBlockInfo };
				this.blocks.Push(blockInfo);
				this.block++;
				this.firstElementInBlock = true;
			}

            protected virtual void LeaveBlock()
            {
                // Indentation is assigned to the block's lines before the block is popped, while
                // the depth still includes it.
                var blockPos = this.ActualBlockPosition;
                Indent(blockPos.iStartLine, blockPos.iEndLine);

                this.blocks.Pop();
                this.block--;

                // Remembered so the next block entered or element handled can tell whether it ends
                // on the same line.
                this.previousBlockPos = blockPos;
            }

			protected void SetUserPart(int firstLine, int firstColumn, int lastLine, int lastColumn)
			{
				this.SetUserPart(new TextSpan
				{
					iStartLine = firstLine,
					iStartIndex = firstColumn,
					iEndLine = lastLine,
					iEndIndex = lastColumn
				});
			}

			/// <summary>
			/// Marks the lines of a multi-line span as a continuation group keyed by its start
			/// line; a span on one line only becomes the current heading.
			/// </summary>
			protected void SetUserPart(TextSpan position)
            {
                this.heading = position;
                if (position.iStartLine == position.iEndLine)
                {
                    return;
                }

                // Only lines whose block is the same as the start line's block join the group, so
                // nested blocks inside the span keep their own indentation.
                var block = lines[position.iStartLine].Block;
                var firstSharedBlockContainingLine = position.iStartLine;

                //if another nested bock starts immediately after @position@
                //first shared block is one level deeper
                if (block != null && block.Position.iEndIndex < position.iEndIndex)
                {
                    block = lines[position.iStartLine + 1].Block;
                }

                lines[position.iStartLine].IndentRelativeToPreviousState = LineInfo.IndentState.UserPartFirstLine;
                lines[position.iStartLine].IndentRelativeToLine = firstSharedBlockContainingLine;

                // Inner lines join only when their block matches; other lines keep their state.
                for (int i = position.iStartLine + 1; i < position.iEndLine; i++)
                {
                    if (block == lines[i].Block)
                    {
                        lines[i].IndentRelativeToPreviousState = LineInfo.IndentState.UserPartLine;
                        lines[i].IndentRelativeToLine = firstSharedBlockContainingLine;
                    }
                }

                // The last line joins the same way, marked as the group's last line.
                if (block == lines[position.iEndLine].Block)
                {
                    lines[position.iEndLine].IndentRelativeToPreviousState = LineInfo.IndentState.UserPartLastLine;
                    lines[position.iEndLine].IndentRelativeToLine = firstSharedBlockContainingLine;
                }
            }

            /// <summary>
            /// True when the line of pos lies within the requested span, both ends included.
            /// </summary>
            protected bool IsInReformatZone(ShortPosition pos)
            {
                return reformatter.reformatSpan.iStartLine <= pos.Line &&
                    !(pos.Line > reformatter.reformatSpan.iEndLine);
            }

            /// <summary>
            /// True when the span overlaps the requested lines at all.
            /// </summary>
            protected bool IsInReformatSpan(TextSpan pos)
            {
                return pos.iStartLine <= reformatter.reformatSpan.iEndLine &&
                    !(pos.iEndLine < reformatter.reformatSpan.iStartLine);
            }
        }

        private abstract partial class PhpTagsReadyIndentVisitor : BaseIndentVisitor
        {
            /// <summary>
            /// Tracks base indents so that PHP code embedded in other text is indented from where
            /// it begins rather than from column 0.
            /// </summary>
            private Stack<BlockInfo> phpBlocks = new Stack<BlockInfo>();
            /// <summary>
            /// Base indent record handed to lines and cuts as they are marked.
            /// </summary>
            BaseIndentInfo actualBaseIndent;
            /// <summary>
            /// Set once the first element inside the requested span has been handled, so the
            /// starting base indent is fixed only once per walk.
            /// </summary>
            bool IsReformatting;
            /// <summary>
            /// Record saved by the explicit setter, restored after a lambda at top level.
            /// </summary>
            BaseIndentInfo previousBaseIndentInfo;
            /// <summary>
            /// Set after a lambda so the next element goes back to the base indent in force outside
            /// it.
            /// </summary>
            bool revertToNaturalBaseIndentOnNextElementInTheList;

            public PhpTagsReadyIndentVisitor(Reformatter reformatter, ILineBreaks linebreaks)
                :base(reformatter, linebreaks)
            { }

            protected override void Bake()
            {
                base.Bake();
            }

            /// <summary>
            /// After the block is entered, decides whether its base indent has to be measured from
            /// the text because the heading lies before the requested span.
            /// </summary>
            protected override void EnterBlock(TextSpan blockPosition)
            {
                base.EnterBlock(blockPosition);

                bool heading_covers_single_line = this.Heading.iEndLine == blockPosition.iStartLine;

                // Measuring happens when the block starts outside the requested lines or the span
                // starts below the heading's first line.
                if (!IsInReformatZone(new ShortPosition(blockPosition.iStartLine, blockPosition.iStartIndex)) || this.Reformatter.ReformatSpan.iStartLine > this.Heading.iStartLine)
                {
                    var baseIndentation = 0;
                    // The heading's start is measured when the heading sits on the block's start
                    // line or the span starts at or above the block; otherwise the block's own
                    // start is measured.
                    if (heading_covers_single_line || this.Reformatter.ReformatSpan.iStartLine <= blockPosition.iStartLine)
                    {
                        baseIndentation = this.Reformatter.CountBaseIndentation(this.Heading.iStartLine, this.Heading.iStartIndex, true);
                    }
                    else {
                        baseIndentation = this.Reformatter.CountBaseIndentation(blockPosition.iStartLine, blockPosition.iStartIndex, true);
                    }

                    // set the base ident for heading start, but only if next element start is not within format start/end boundaries
                    this.actualBaseIndent = new BaseIndentInfo {
                       BaseIndent = baseIndentation,
                       BlockLevel = this.BlockLevel - 1,
                       Transformed = true
                    };
                }

                this.ActualBlockInfo.FirstLineOfHeading = Heading.iStartLine;
                // The block keeps the record so later elements inside it and the block's end can
                // return to it.
                this.ActualBlockInfo.BaseIndent = actualBaseIndent;
            }

            protected override void LeaveBlock()
            {
                // Read before base.LeaveBlock, which replaces the previous block span with this
                // one.
                var previousBlockPos = this.PreviousBlockPosition;
                // Read before the block is popped.
                var currentBlockInfo = this.ActualBlockInfo;

                base.LeaveBlock();
                this.LeaveBlock(currentBlockInfo, previousBlockPos);
            }

            private void LeaveBlock(BlockInfo blockInfo, TextSpan previousBlockPos)
            {
                // Restores the base indent that was in force when the block was entered.
                this.actualBaseIndent = blockInfo.BaseIndent;
                // If the block's closing column falls in a segment after a cut, that segment gets
                // the restored record.
                int lineIndex = GetNewLineInfoIndex(lines[blockInfo.Position.iEndLine], blockInfo.Position.iEndIndex);
                if (lineIndex != -1)
                {
                    var tmp = lines[blockInfo.Position.iEndLine].newLineCuts[lineIndex];
                    tmp.BaseIndent = this.actualBaseIndent;
                    // The struct is copied out, changed and stored back, since a dictionary value
                    // can't be changed in place.
                    lines[blockInfo.Position.iEndLine].newLineCuts[lineIndex] = tmp;
                }
                else
                {
                    bool isLastPrevBlockInCurLine = false;
                    if (previousBlockPos.iEndLine == blockInfo.Position.iEndLine)
                    {
                        isLastPrevBlockInCurLine = true;
                    }
                    // Otherwise the record goes on the end line, except that a record already
                    // there is kept when the block left just before also ended on this line.
                    lines[blockInfo.Position.iEndLine].BaseIndent = 
                        isLastPrevBlockInCurLine
                        && lines[blockInfo.Position.iEndLine].BaseIndent != null
                            ? lines[blockInfo.Position.iEndLine].BaseIndent : //previous element
                        this.actualBaseIndent;   // current block
                }
            }

            /// <summary>
            /// After the base records the cut, the current base indent is attached to it; an
            /// existing cut at that column keeps its facts but gets the current record.
            /// </summary>
            protected override void PushToNewLineFrom(int line, int col, bool outdent = false)
            {
                base.PushToNewLineFrom(line, col, outdent);
                var tmp = lines[line].newLineCuts[col + 1];
                tmp.BaseIndent = this.actualBaseIndent;
                lines[line].newLineCuts[col + 1] = tmp;
            }

            /// <summary>
            /// Returns the key of the last cut before column, or -1 when column is at or before the
            /// first cut; with keys 5 and 12, column 8 gives 5, column 3 gives -1 and column 20
            /// gives 12.
            /// </summary>
            private int GetNewLineInfoIndex(LineInfo line, int column)
            {
                int prev = -1;
                if (line.newLineCuts == null)
                    return -1;

                foreach (int i in line.newLineCuts.Keys)
                {
                    if (prev < column && column <= i)
                        return prev;
                    prev = i;
                }

                if (prev < column)
                    return prev;

                return -1;
            }

            /// <summary>
            /// Sets the base indent and keeps it as the record to return to after a lambda.
            /// </summary>
            private void SetExplicitBaseIndent(int line, int baseIndent)
            {
                SetBaseIndent(line, baseIndent);
                this.previousBaseIndentInfo = this.actualBaseIndent;
            }

            /// <summary>
            /// Creates a record at the current depth and puts it on the given line when that line
            /// exists in the table.
            /// </summary>
            protected void SetBaseIndent(int line, int baseIndent)
            {
                var actualBaseIndent = new BaseIndentInfo();
                // Line stores the line before the one the record is placed on.
                actualBaseIndent.Line = line - 1;
                actualBaseIndent.BaseIndent = baseIndent;
                actualBaseIndent.BlockLevel = BlockLevel;
                this.actualBaseIndent = actualBaseIndent;

                if (line < this.lines.Length)
                    this.lines[line].BaseIndent = actualBaseIndent;
            }

            /// <summary>
            /// Null elements are skipped; an element's base indent and selection handling run
            /// before its children are visited.
            /// </summary>
            public override void VisitElement(ILangElement element)
            {
                if (element != null)
                {
                    HandleElement(element);
                    base.VisitElement(element);
                }
            }

            private void HandleElement(ILangElement element)
            {
                var elementPos = Utils.ToVsTextSpan(this.GetPosition(element), linebreaks);
                this.SetFormatSelection(element, elementPos);
                this.SetExplicitBaseIndent(ref elementPos);
            }

            protected void RevertToNaturalBaseIndentOnNextElementInTheList()
            {
                this.revertToNaturalBaseIndentOnNextElementInTheList = true;
            }

			protected void SetExplicitBaseIndent(ref TextSpan elementPos)
			{
				TextSpan openTagPos;
				// Applies only to an element that is the first significant thing after a PHP open
				// tag.
				if (IsFirstElementAfterPhpOpenTag(new ShortPosition(elementPos.iStartLine, elementPos.iStartIndex),
												  out openTagPos))
				{
					// On the tag's own line, the base indent is the width of the text before the
					// first PHP element.
					if (openTagPos.iEndLine == elementPos.iStartLine)
					{
						var phpOpenTagEnding = this.Reformatter.CountBaseIndentation(elementPos.iStartLine, elementPos.iStartIndex, true);
						SetExplicitBaseIndent(elementPos.iStartLine, phpOpenTagEnding);
					}
					else if (BlockLevel == 0)
					{
                        var naturalBaseIndent = this.Reformatter.CountBaseIndentation(openTagPos.iStartLine, openTagPos.iStartIndex);
						SetExplicitBaseIndent(Math.Max(openTagPos.iStartLine, Reformatter.ReformatSpan.iStartLine), naturalBaseIndent);
					}
					else
					{
						// Inside a block, the block's record is reused and placed on the tag's
						// line.
						var info = ActualBlockInfo;
						this.actualBaseIndent = info.BaseIndent;
					    if (openTagPos.iStartLine < this.lines.Length)
					        lines[openTagPos.iStartLine].BaseIndent = this.actualBaseIndent;
					}
				}

				// One-shot flag: it is cleared before use, so only the element after a lambda is
				// affected.
				if (revertToNaturalBaseIndentOnNextElementInTheList)
				{
					revertToNaturalBaseIndentOnNextElementInTheList = false;

					// At top level the saved explicit record comes back; inside a block the
					// block's own record.
					if (BlockLevel == 0)
					{
						this.actualBaseIndent = this.previousBaseIndentInfo;
					}
                    else
                    {
                        var info = ActualBlockInfo;
                        this.actualBaseIndent = info.BaseIndent;
                    }

                    // The record goes on the line after the previous block's end, or on the
                    // element's line when that is later.
                    var line = Math.Max(PreviousBlockPosition.iEndLine + 1, elementPos.iStartLine);
                    if (line < this.lines.Length)
					    lines[line].BaseIndent = this.actualBaseIndent;
				}
			}

			/// <summary>
			/// Runs for the first element that starts inside the requested lines and fixes the base
			/// indent on the span's first line, since lines above it are not reformatted.
			/// </summary>
			protected void SetFormatSelection(ILangElement element, TextSpan elementPos)
			{
				if (!IsReformatting && IsInReformatZone(new ShortPosition(elementPos.iStartLine, elementPos.iStartIndex)))
				{
                    // True right after an HTML element, since only previousElement tracks HTML.
                    bool isFirstElementAfterHtml = this.previousElement != this.previousNonHtmlElement;
					// For the first element of a block, a block statement or the first element
					// after HTML, the enclosing block's record is used.
					if ((this.firstElementInBlock || element is BlockStmt) || isFirstElementAfterHtml)
					{
						var info = ActualBlockInfo;
						if (info != null)
						{
							this.actualBaseIndent = info.BaseIndent;
                            if (this.Reformatter.ReformatSpan.iStartLine < lines.Length)
                                lines[this.Reformatter.ReformatSpan.iStartLine].BaseIndent = this.actualBaseIndent;
						}
					}
					else if (this.previousNonHtmlElement != null)
					{
                        var prevElementEnd = Utils.ToShortPosition(GetPosition(this.previousNonHtmlElement).Start, linebreaks);
                        // A negative column means the previous element had no usable position, so
                        // nothing is measured.
                        if (prevElementEnd.Column >= 0)
                        {
                            var prevBaseIndent = this.Reformatter.CountBaseIndentation(prevElementEnd.Line, prevElementEnd.Column, true);
                            SetExplicitBaseIndent(this.Reformatter.ReformatSpan.iStartLine, prevBaseIndent);
                        }
					}

					// Set whether or not a base indent was recorded, so later elements don't
					// repeat this.
					IsReformatting = true;
				}
			}

            private bool IsLastElementBeforePhpCloseTag(ShortPosition pos, out TextSpan closeTagPos)
            {
                return this.Reformatter.IsLastElementBeforePhpCloseTag(pos, out closeTagPos);
            }

            private bool IsFirstElementAfterPhpOpenTag(ShortPosition pos, out TextSpan openTagPos)
            {
                return this.Reformatter.IsFirstElementAfterPhpOpenTag(pos, out openTagPos);
            }
        }

        /// <summary>
        /// Turns each kind of PHP construct into headings, blocks and cuts in the line table,
        /// visiting statements in source order.
        /// </summary>
        private class IndentVisitor : PhpTagsReadyIndentVisitor
        {
            /// <summary>
            /// Span of the last braced control block entered, compared in IsColonBlockMultiline.
            /// </summary>
            private TextSpan colonBlockPosition;
            /// <summary>
            /// Per-item state for the switch being visited, kept in a field because VisitElement
            /// dispatches switch items without extra arguments.
            /// </summary>
            private VisitSwitchItemInfo visitSwitchItemInfo;
            /// <summary>
            /// Set when a list holds a block statement, so VisitBlockStmt treats it as a standalone
            /// braced block with its own level.
            /// </summary>
            private bool isAloneBlockStmt;

            /// <summary>
            /// When the setting is on, constructs written on one line are not split across lines.
            /// </summary>
            bool LeaveBlockOnSingleLine
            {
                get
                {
                    return this.Reformatter.Options.GetSettingValue(KnownSettings.LeaveSingleLineBlock);
                }
            }

            public bool IsCurrentElementFirstInBlock { get { return firstElementInBlock; } }

            public IndentVisitor(Reformatter reformatter, ILineBreaks linebreaks)
                :base(reformatter, linebreaks)
            { }

            private struct VisitSwitchItemInfo
            {
                public SwitchStmt parentSwitch;
                public SwitchItem prevItem;
                public ShortPosition caseStart;
            }

            public override void VisitGlobalCode(GlobalCode x)
            {
				VisitStatementList(x.Statements);
            }

            /// <summary>
            /// Statements marked as HTML code are not visited, so their lines get no indentation
            /// facts.
            /// </summary>
            public override void VisitEchoStmt(EchoStmt x)
            {
                // skip reformatting of echo (html) elements
                if (x.IsHtmlCode)
                    return;

                base.VisitEchoStmt(x);
            }

            public override void VisitExpressionStmt(ExpressionStmt x)
            {
                // Children are visited first, then the statement's whole span becomes a
                // continuation group so its later lines keep their layout.
                base.VisitExpressionStmt(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitJumpStmt(JumpStmt x)
            {
                base.VisitJumpStmt(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitThrowEx(ThrowEx x)
            {
                base.VisitThrowEx(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitNamespaceDecl(NamespaceDecl x)
            {
                // A braced namespace gets a heading ending one column after the body start and its
                // own block level.
                if (!x.IsSimpleSyntax)
                {
                    var ns = CreateBlockStmt(x);
                    var pos = Utils.ToVsTextSpan(ns.Span, linebreaks);

                    SetDeclarationHeading(pos.iStartLine, pos.iStartIndex, pos.iStartLine, pos.iStartIndex + 1, BehaveMultine(x));
                    EnterBlock(pos);
                    VisitElement(ns);
                    LeaveBlock();
                }
                else
                {
                    var pos = Utils.ToVsTextSpan(x.Span, linebreaks);

                    // A namespace in simple syntax is never moved to a new line, and its
                    // statements stay at the current level.
                    SetDeclarationHeading(pos, false);

                    // The declaration counts as the previous element for the statements after it.
                    this.previousNonHtmlElement = this.previousElement = x;
                    // The flag leaves firstElementInBlock as it is while those statements are
                    // visited.
                    VisitStatementList(x.Body.Statements, true);
                }
            }

            /// <summary>
            /// Split onto separate lines when the single-line setting is off or the element already
            /// spans lines.
            /// </summary>
            private bool BehaveMultine(LangElement x)
            {
                return !LeaveBlockOnSingleLine || x.IsMultiline(this.linebreaks);
            }

            /// <summary>
            /// Same rule judged from a span's first and last lines.
            /// </summary>
            private bool BehaveMultine(TextSpan pos)
            {
                return !LeaveBlockOnSingleLine || pos.iStartLine != pos.iEndLine;
            }

            public override void VisitMethodDecl(MethodDecl x)
            {
                var mSpan = Utils.ToVsTextSpan(x.Span, linebreaks);
                var end = Utils.ToShortPosition(x.HeadingSpan.End, linebreaks);
                // Heading runs from the method's start to the end of its heading.
                SetDeclarationHeading(mSpan.iStartLine, mSpan.iStartIndex, end.Line, end.Column, BehaveMultine(x));
                // Without a body only the heading is recorded.
                if (x.Body != null)
                {
					var block = CreateBlockStmt(x);

					var firstLine = Utils.ToShortPosition(x.Body.Span.Start, linebreaks);

                    // The block runs from the body's start to the method's end.
                    EnterBlock(firstLine, mSpan.iEndLine, mSpan.iEndIndex);

					// The body is visited only when the method overlaps the requested lines, but
					// the block is still entered and left so its lines get their depth.
					if (IsInReformatSpan(mSpan))
						VisitElement(block);

                    LeaveBlock();
                }
            }

            public override void VisitFunctionCall(FunctionCall x)
            {
                base.VisitFunctionCall(x);
                // A multi-line call keeps its continuation lines relative to each other.
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitTypeDecl(TypeDecl x)
            {
                // Heading runs from the type's heading start to its end, split onto its own line
                // when multi-line behaviour applies.
                SetDeclarationHeading(x.HeadingSpan.Start, x.HeadingSpan.End, BehaveMultine(x));
                EnterBlock(x.BodySpan.Start, x.BodySpan.End);
                // Puts the first and last members on lines of their own when they share lines with
                // the braces.
                NormalizeMultilineBlockContent(x);
                var typeDeclSpan = Utils.ToVsTextSpan(x.Span, linebreaks);

				// Members are visited only when the type overlaps the requested lines.
				if (IsInReformatSpan(typeDeclSpan))
					VisitElementList(x.Members);

                LeaveBlock();
            }

            public override void VisitFieldDecl(FieldDecl x)
            {
                base.VisitFieldDecl(x);

                // Only an initializer spanning lines forms a continuation group; the field itself
                // does not.
                if (x.Initializer != null)
                    SetUserPart(Utils.ToVsTextSpan(x.Initializer.Span, linebreaks));
            }

            public override void VisitConstantDecl(ConstantDecl x)
            {
                base.VisitConstantDecl(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
            {
                base.VisitGlobalConstantDecl(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitFunctionDecl(FunctionDecl x)
            {
                // Heading from the function's heading start to its end, then a block over the
                // body's span.
                SetDeclarationHeading(x.HeadingSpan.Start, x.HeadingSpan.End, BehaveMultine(x));
                var funcStmt = CreateBlockStmt(x);

                EnterBlock(x.Body.Span.Start, x.Body.Span.End);

                var funcDeclSpan = Utils.ToVsTextSpan(x.Span, linebreaks);

				// The body is visited only when the function overlaps the requested lines.
				if (IsInReformatSpan(funcDeclSpan))
					VisitElement(funcStmt);

                LeaveBlock();
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                // The lambda's body is taken through the function declaration interface.
                var tmpBlock = (LangElement)((IFunctionDeclaration)x).Body;

                // A lambda heading is never moved to a new line, since it sits inside an
                // expression.
                SetDeclarationHeading(x.HeadingSpan.Start, x.HeadingSpan.End, false);

                int baseIndent, declLine, declColumn;
                TextUtils.GetLineColumnFromPosition(this.linebreaks, x.Span.Start, out declLine, out declColumn);

                int headingStartLine, headingStartColumn;
                TextUtils.GetLineColumnFromPosition(this.linebreaks, x.HeadingSpan.End, out headingStartLine, out headingStartColumn);

                int bodyStartLine, bodyStartColumn;
                TextUtils.GetLineColumnFromPosition(this.linebreaks, tmpBlock.Span.Start, out bodyStartLine, out bodyStartColumn);
                // When the body starts on the heading's line, the base indent is measured at the
                // lambda's start; otherwise at the body's start.
                if (bodyStartLine == headingStartLine)
                {
                    baseIndent = this.Reformatter.CountBaseIndentation(declLine, declColumn, true);
                }
                else
                {
                    baseIndent = this.Reformatter.CountBaseIndentation(bodyStartLine, bodyStartColumn, true);
                }
                // Placed on the line after the body start, so the body's lines count from the
                // lambda rather than from the enclosing statement.
                this.SetBaseIndent(bodyStartLine + 1, baseIndent);

                EnterBlock(tmpBlock.Span.Start, tmpBlock.Span.End);

                var funcDeclSpan = Utils.ToVsTextSpan(x.Span, linebreaks);
                if (IsInReformatSpan(funcDeclSpan))
                    VisitElement(tmpBlock);

                LeaveBlock();
                // The next element goes back to the base indent in force outside the lambda.
                RevertToNaturalBaseIndentOnNextElementInTheList();
            }

            public override void VisitTryStmt(TryStmt x)
            {
                // Heading is the "try" keyword itself.
                SetDeclarationHeading(x.Span.Start, x.Span.Start + "try".Length, BehaveMultine(x));
                var body = CreateBlockStmt(x);
                EnterBlock(Utils.ToVsTextSpan(body.Span, linebreaks));

                VisitElement(body);

                LeaveBlock();

                // The try body becomes the previous element, so a catch starting on the line the
                // body ends on can be moved to a new line.
                this.previousNonHtmlElement = this.previousElement = body;
                if (x.Catches != null)
                {
                    foreach (var catchBlock in x.Catches)
                        VisitCatchItem(catchBlock);
                }

                if (x.FinallyItem != null)
                {
                    // Heading is the "finally" keyword.
                    SetDeclarationHeading(x.FinallyItem.Span.Start, x.FinallyItem.Span.Start + "finally".Length, BehaveMultine(x));
                    var finallyBlock = CreateBlockStmt(x.FinallyItem);
                    EnterBlock(Utils.ToVsTextSpan(finallyBlock.Span, linebreaks));

                    VisitElement(finallyBlock);

                    LeaveBlock();

                    this.previousNonHtmlElement = this.previousElement = body;
                }
            }

            public override void VisitCatchItem(CatchItem x)
            {
                var stmt = CreateBlockStmt(x);
                // Start of the nearest catch keyword at or before the catch's span start.
                var startTbPosition = GetPosition(x);
                // Heading ends at the last closing parenthesis, else or do at or before the body
                // start, here the closing parenthesis of the catch clause.
                var headingEnd = GetControlBlockHeadingEndPos(
                    Utils.ToShortPosition(
                        stmt.Span.Start,
                        linebreaks));
                SetDeclarationHeading(startTbPosition.Line, startTbPosition.Column, headingEnd.Line, headingEnd.Column, BehaveMultine(stmt));

                EnterBlock(Utils.ToVsTextSpan(stmt.Span, linebreaks));

                VisitElement(stmt);

                LeaveBlock();

                // The catch body becomes the previous element for the next catch or finally.
                this.previousNonHtmlElement = this.previousElement = stmt;
            }

            public override void VisitTraitsUse(TraitsUse x)
            {
                // Heading runs to the start of the adaptation block, or over the whole statement
                // when there is none.
                SetDeclarationHeading(x.Span.Start, x.TraitAdaptationBlock != null ? x.TraitAdaptationBlock.Span.Start : x.Span.End, BehaveMultine(x));

                if (x.TraitAdaptationBlock != null)
                {
                    var blockSpan = x.TraitAdaptationBlock.Span;
                    EnterBlock(Utils.ToVsTextSpan(blockSpan, linebreaks));

                    NormalizeMultilineBlockContent(x);

                    // Adaptations are visited only when the statement overlaps the requested
                    // lines.
                    if (IsInReformatSpan(Utils.ToVsTextSpan(x.Span, linebreaks)))
                        VisitElementList(x.TraitAdaptationBlock.Adaptations);
                    LeaveBlock();
                }
            }

            public override void VisitTraitAdaptationPrecedence(TraitsUse.TraitAdaptationPrecedence x)
            {
                base.VisitTraitAdaptationPrecedence(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitTraitAdaptationAlias(TraitsUse.TraitAdaptationAlias x)
            {
                base.VisitTraitAdaptationAlias(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitSwitchStmt(SwitchStmt x)
            {
                // Block position from the switch's start to the end after its last item.
                var blockPos = GetBlockPosition(Utils.ToShortPosition(x.Span.Start, linebreaks), x.SwitchItems);

                // Heading ends at the last closing parenthesis at or before the block start.
                var headingEnd = GetControlBlockHeadingEndPos(new ShortPosition(blockPos.iStartLine, blockPos.iStartIndex));
                SetDeclarationHeading(
                    x.Span.Start,
                    headingEnd.Line,
                    headingEnd.Column,
                    BehaveMultine(x));

                // The switch value is visited before the block is entered, so it stays at the
                // outer level.
                VisitElement(x.SwitchValue);

                EnterBlock(blockPos);

                NormalizeMultilineBlockContent(x);

                SwitchItem prev = null;
                ShortPosition caseStart = ShortPosition.Invalid;

                // an empty switch still gets an element visited, so the transformation stays proper
                if (x.SwitchItems.Length == 0)
                    VisitElement(new BlockStmt(x.Span, EmptyArray<Statement>.Instance));

                for (int i = 0; i < x.SwitchItems.Length; i++)
                {
                    // Only the first item is marked as first in the block.
                    if (i == 0) firstElementInBlock = true; else firstElementInBlock = false;

                    visitSwitchItemInfo = new VisitSwitchItemInfo();
                    visitSwitchItemInfo.parentSwitch = x;
                    visitSwitchItemInfo.caseStart = caseStart;
                    visitSwitchItemInfo.prevItem = prev;
                    // State goes into the field before the visit and is read back after it,
                    // carrying the previous item and its case start to the next item.
                    this.VisitElement(x.SwitchItems[i]);
                    prev = visitSwitchItemInfo.prevItem;
                    caseStart = visitSwitchItemInfo.caseStart;
                }

                firstElementInBlock = false;

                LeaveBlock();
            }

            public override void VisitCaseItem(CaseItem x)
            {
                this.VisitSwitchItem(x);
            }

            public override void VisitSwitchItem(SwitchItem x)
            {
                VisitSwitchItem(visitSwitchItemInfo.parentSwitch, x, ref visitSwitchItemInfo.prevItem, ref visitSwitchItemInfo.caseStart);
            }

            /// <summary>
            /// Handles one case or default: splits it from an empty previous case sharing its line,
            /// then gives its statements a block from the case's colon to the last statement.
            /// </summary>
            private void VisitSwitchItem(SwitchStmt x, SwitchItem currentItem, ref SwitchItem item, ref ShortPosition caseStart)
            {
                if (BehaveMultine(x))
                {
                    if (item != null)
                    {
                        // "case 1: case 2:" on one line gets a break after the first case's colon
                        // when multi-line behaviour applies.
                        if (caseStart.Line == TextUtils.GetLineFromPosition(linebreaks, currentItem.Span.Start) &&
                            item.Statements.Length == 0)
                                PushToNewLineFrom(caseStart.Line, caseStart.Column);
                    }
                }

                item = currentItem;

                // Position of the colon, brace or semicolon that ends this case's label.
                caseStart = GetCaseStartPosition(item);

                if (ArrayUtils.Any(item.Statements))
                {
                    // The label is a heading that is never moved to a new line itself.
                    SetDeclarationHeading(item.Span.Start, caseStart.Line, caseStart.Column, false);
                    var lastElementEnd = Utils.ToShortPosition(GetPosition(this.previousElement).End, linebreaks);
                    // "case 1: a(); case 2:" on one line gets a break after a(); when the last
                    // visited element ends on the line of this case's colon.
                    if (BehaveMultine(x) && caseStart.Line == lastElementEnd.Line)
                        this.PushToNewLineFrom(lastElementEnd.Line, lastElementEnd.Column - 1);
                    // Block runs from the colon to the end of the last statement.
                    EnterBlock(Utils.ToPosition(caseStart, linebreaks), item.Statements.Last().Span.End);
                    VisitStatementList(item.Statements);
                    LeaveBlock();
                }
            }

            private void VisitStatementList(IEnumerable<Statement> statements, bool doNotSetFirstStatement  = false)
            {
                VisitElementList(statements, doNotSetFirstStatement);
            }

            /// <summary>
            /// Marks the first element of the list as first in its block unless told not to, and
            /// clears the mark after the list.
            /// </summary>
            private void VisitElementList(IEnumerable<LangElement> elements, bool doNotSetFirstStatement = false)
            {
                int i = 0;

                if (elements != null) foreach (LangElement x in elements)
                {
                    if (!doNotSetFirstStatement)
                    {
                        if (i == 0) firstElementInBlock = true; else firstElementInBlock = false;
                    }
                    // A block statement directly in a list is a standalone braced block.
                    if (x is BlockStmt) isAloneBlockStmt = true;
                    this.VisitElement(x); i++;
                }
                firstElementInBlock = false;
            }

            public override void VisitStaticStmt(StaticStmt x)
            {
                base.VisitStaticStmt(x);
                SetUserPart(Utils.ToVsTextSpan(x.Span, linebreaks));
            }

            public override void VisitWhileStmt(WhileStmt x)
            {
                // Enters a block for the loop body; the base visitor then visits the children at
                // the raised depth.
                EnterControlBlock(x); // set the new indenting level
                base.VisitWhileStmt(x);
                LeaveBlock();
            }

            public override void VisitForStmt(ForStmt x)
            {
                EnterControlBlock(x);
                base.VisitForStmt(x);
                LeaveBlock();
            }

            public override void VisitForeachStmt(ForeachStmt x)
            {
                EnterControlBlock(x);
                base.VisitForeachStmt(x);
                LeaveBlock();
            }

            /// <summary>
            /// Each branch of an if statement gets its own heading and block.
            /// </summary>
            public void VisitConditionalStmt(ConditionalStmt x, bool firstCondition)
            {
                EnterControlBlock(x, firstCondition);
                base.VisitConditionalStmt(x);
                LeaveBlock();
                // The branch becomes the previous element so the next else heading is compared
                // with where this branch ends.
                this.previousNonHtmlElement = this.previousElement = x;
            }

            public override void VisitIfStmt(IfStmt x)
            {
                bool isFirst = true; // we need to handle first condition differently as it doesn't break the line!

                foreach (var cond in x.Conditions)
                {
                    //an "else if" written on a single line
                    if (cond.Condition == null && cond.Statement is IfStmt &&
                        TextUtils.GetLineFromPosition(linebreaks, cond.Span.Start) ==
                        TextUtils.GetLineFromPosition(linebreaks, cond.Statement.Span.Start))
                    {
                        VisitElement(cond.Statement);
                    }
                    else
                    {
                        // Only the first branch is flagged, which EnterControlBlock uses to decide
                        // on pushing the heading to a new line.
                        VisitConditionalStmt(cond, isFirst);
                    }

                    isFirst = false;
                }
            }

            public void VisitAloneBlockStmt(BlockStmt x)
            {
                // Heading is the opening brace; the block then covers the braces.
                SetDeclarationHeading(x.Span.Start, x.Span.Start + 1, BehaveMultine(x));
                this.EnterBlock(Utils.ToVsTextSpan(this.GetPosition(x), linebreaks));
                this.NormalizeMultilineBlockContent(x);
                this.VisitStatementList(x.Statements);
                this.LeaveBlock();
            }

            public override void VisitBlockStmt(BlockStmt x)
            {
                // The flag is consumed here so only the block met directly in a list gets its own
                // level; bodies of other constructs are only normalized and walked.
                if (this.isAloneBlockStmt)
                {
                    this.isAloneBlockStmt = false;
                    this.VisitAloneBlockStmt(x);
                }
                else
                {
                    this.NormalizeMultilineBlockContent(x);
                    this.VisitStatementList(x.Statements);
                }
            }

            /// <summary>
            /// Sets previous element variables
            /// </summary>
            /// <param name="element">Element to visit</param>
            public override void VisitElement(ILangElement element)
            {
                // Runs base indent handling and child visits before the previous-element trackers
                // are updated.
                base.VisitElement(element);

                //not an expression
                if (!(element is Expression))
                {
                    //not an html
                    if (!IsHtml(element))
                        this.previousNonHtmlElement = element;

                    // HTML elements update only previousElement, which makes the two trackers
                    // differ after HTML.
                    this.previousElement = element; // even html is a previous element
                }
            }

            /// <summary>
            /// If the previous element ends on the heading's first line and isn't HTML, a break is
            /// recorded right after it when allowed; the heading then becomes a continuation group.
            /// </summary>
            protected void SetDeclarationHeading(TextSpan position, bool pushDeclarationToNewLine)
            {
                var previousElementEnd = Utils.ToShortPosition(GetPosition(this.previousElement).End, linebreaks);
                if (pushDeclarationToNewLine && previousElementEnd.Line >= 0 &&
                    previousElementEnd.Line == position.iStartLine && !IsHtml(this.previousElement))
                {
                    // The cut goes at the previous element's end column, after its last character.
                    PushToNewLineFrom(previousElementEnd.Line, previousElementEnd.Column - 1);
                }

                SetUserPart(position);
            }

            protected void SetDeclarationHeading(int firstLine, int firstColumn, int lastLine, int lastColumn, bool pushDeclarationToNewLine)
            {
                SetDeclarationHeading(new TextSpan
                {
                    iStartLine = firstLine,
                    iStartIndex = firstColumn,
                    iEndLine = lastLine,
                    iEndIndex = lastColumn
                }, pushDeclarationToNewLine);
            }

            protected void SetDeclarationHeading(int startpos, int lastLine, int lastColumn, bool pushDeclarationToNewLine)
            {
                int startLine, startColumn;
                TextUtils.GetLineColumnFromPosition(this.linebreaks, startpos, out startLine, out startColumn);
                SetDeclarationHeading(startLine, startColumn, lastLine, lastColumn, pushDeclarationToNewLine);
            }

            protected void SetDeclarationHeading(int startpos, int endpos, bool pushDeclarationToNewLine)
            {
                int endLine, endColumn;
                TextUtils.GetLineColumnFromPosition(this.linebreaks, endpos, out endLine, out endColumn);
                SetDeclarationHeading(startpos, endLine, endColumn, pushDeclarationToNewLine);
            }

            /// <summary>
            /// For multi-line blocks, a first statement on the opening line gets a break after the
            /// block start, and a last statement ending on the closing line gets an outdented break
            /// after it.
            /// </summary>
            private void NormalizeMultilineBlockContent(BlockStmt x)
            {
                // Blocks with an invalid span are also handled when IsColonBlockMultiline holds.
                if (BehaveMultine(x) || this.IsColonBlockMultiline(x))
                {
                    var firstElementOfBlock = ArrayUtils.Any(x.Statements) ? x.Statements[0] : null;
                    var lastElementOfBlock = ArrayUtils.Any(x.Statements) ? x.Statements.LastOrDefault() : null;
                    var actualBlockPosition = this.ActualBlockPosition;

                    if (firstElementOfBlock != null)
                    {
                        if (actualBlockPosition.iStartLine == TextUtils.GetLineFromPosition(linebreaks, firstElementOfBlock.Span.Start) && !this.IsHtml(firstElementOfBlock))
                        {
                            // The cut goes right after the block's start column, after the opening
                            // brace or colon.
                            this.PushToNewLineFrom(actualBlockPosition.iStartLine, actualBlockPosition.iStartIndex);
                        }
                    }

                    if (lastElementOfBlock != null)
                    {
                        var lastElementEnd = Utils.ToShortPosition(GetPosition(lastElementOfBlock).End, linebreaks);

                        if (actualBlockPosition.iEndLine == lastElementEnd.Line && !IsHtml(lastElementOfBlock))
                        {
                            // Outdented so the closing brace moves to the level of the heading.
                            PushToNewLineFrom(lastElementEnd.Line, lastElementEnd.Column - 1, true);
                        }
                    }
                }
            }

            /// <summary>
            /// Same normalization for other constructs, using their first and last inner elements.
            /// </summary>
            private void NormalizeMultilineBlockContent(LangElement x)
            {
                if (BehaveMultine(x))
                {
                    var firstElementOfBlock = x.GetFirstInnerElement();
                    var lastElementOfBlock = x.GetLastInnerElement();
                    var actualBlockPosition = this.ActualBlockPosition;

                    if (firstElementOfBlock != null)
                    {
                        if (actualBlockPosition.iStartLine == TextUtils.GetLineFromPosition(linebreaks, firstElementOfBlock.Span.Start) && !this.IsHtml(firstElementOfBlock))
                        {
                            this.PushToNewLineFrom(actualBlockPosition.iStartLine, actualBlockPosition.iStartIndex);
                        }
                    }

                    // Switch items get no break before their end, since the next case follows.
                    if (x is SwitchItem)
                    {
                        return;
                    }

                    if (lastElementOfBlock != null)
                    {
                        var lastElementEnd = Utils.ToShortPosition(GetPosition(lastElementOfBlock).End, linebreaks);
                        if (actualBlockPosition.iEndLine == lastElementEnd.Line && !IsHtml(lastElementOfBlock))
                        {
                            PushToNewLineFrom(lastElementEnd.Line, lastElementEnd.Column - 1, true);
                        }
                    }
                }
            }

            /// <summary>
            /// Enters new control block.
            /// It means it sets heading span and visit the body of given element
            /// </summary>
            /// <param name="x">Conditional Element to visit</param>
            /// <param name="firstCondition">First condition is internaly. So it disables new lines in begining of conditional block.</param>
            protected int EnterControlBlock(AstNode x, bool firstCondition = false)
            {
                // Records the heading of a loop or branch, optionally splits it from the previous
                // element, and enters a block for its body; returns the block's last line.
                Statement body = x.GetBody();
                var declarationSpan = this.GetPosition(x);
                TextSpan heading = Utils.InvalidSpan;
                ShortPosition controlBlockEnd = ShortPosition.Invalid;

                var block = body as BlockStmt;
                // A braced body gives the block position directly, and the heading ends at the
                // last closing parenthesis, else or do before the block.
                if (block != null)
                {
                    heading = GetBlockPosition(x, block);
                    this.colonBlockPosition = heading;
                    controlBlockEnd = GetControlBlockHeadingEndPos(new ShortPosition(heading.iStartLine, heading.iStartIndex));
                }
                else
                {
                    // For any other body the heading ends at the last closing parenthesis, else or
                    // do before the body, and the block runs from there to the body's end.
                    controlBlockEnd = GetControlBlockHeadingEndPos(
                        Utils.ToShortPosition(
                            body.Span.Start,
                            this.linebreaks));
                    heading.iStartLine = controlBlockEnd.Line;
                    heading.iStartIndex = controlBlockEnd.Column;

                    TextUtils.GetLineColumnFromPosition(this.linebreaks, body.Span.End, out heading.iEndLine, out heading.iEndIndex);
                }

                // Split only when this is not the first element of its block, for the first branch
                // or an unbraced body, and when the heading spans lines or the single-line setting
                // is off.
                bool pushControlBlockToNewLine = !this.IsCurrentElementFirstInBlock && (firstCondition || block == null) && BehaveMultine(heading);
                SetDeclarationHeading(declarationSpan.Start, controlBlockEnd.Line, controlBlockEnd.Column, pushControlBlockToNewLine);

                // The block starts at the heading's position, so Indent raises the lines after it.
                EnterBlock(heading);

                return heading.iEndLine;
            }

            /// <summary>
            /// Gets position of given node
            /// </summary>
            /// <param name="node">Node to get position for</param>
            /// <returns>Position span if success, otherwise invalid span</returns>
            protected override Span GetPosition(IAstNode node)
            {
                // Span of the node for position checks; most nodes use their own span.
                var xCondition = node as ConditionalStmt;
                if (xCondition != null)
                    return xCondition.Span;

                var funcDecl = node as FunctionDecl;
                if (funcDecl != null)
                    return funcDecl.Span;

                var methodDecl = node as MethodDecl;
                if (methodDecl != null)
                    return methodDecl.Span;

                var typeDecl = node as TypeDecl;
                if (typeDecl != null)
                    return typeDecl.Span;

                var xCase = node as CaseItem;
                if (xCase != null)
                {
                    // A case with statements spans from its start to the end of its last
                    // statement; an empty case to just past its label's end.
                    if (ArrayUtils.Any(xCase.Statements))
                    {
                        return Span.FromBounds(xCase.Span.Start, xCase.Statements.Last().Span.End);
                    }
                    else
                    {
                        var caseStart = GetCaseStartPosition(xCase);
                        return Span.FromBounds(xCase.Span.Start, Utils.ToPosition(caseStart, linebreaks) + 1);
                    }
                }

                var xAstNode = node as LangElement;
                if (xAstNode != null)
                    return xAstNode.Span;
                // Nodes that are not language elements have no usable position.
                return Span.Invalid;
            }

            private ShortPosition GetCaseStartPosition(SwitchItem item)
            {
                // Searches forward from the item's start for case or default and returns the end
                // of its label.
                return Reformatter.GetBlockStartPos(Utils.ToShortPosition(item.Span.Start, linebreaks));
            }

            /// <summary>
            /// Gets start point of catch block
            /// </summary>
            /// <param name="x">CatchItem to get start point from</param>
            /// <returns>Block start position</returns>
            protected ShortPosition GetPosition(CatchItem x)
            {
                // Nearest catch keyword at or before the catch's span start.
                return Reformatter.ShortStart(
                    this.Reformatter.GetTokenPosL(
                        Utils.ToShortPosition(x.Span.Start, linebreaks),
                        Tokens.T_CATCH));
            }

            protected BlockStmt CreateBlockStmt(FunctionDecl x)
            {
                return x.Body;
            }

            protected BlockStmt CreateBlockStmt(MethodDecl x)
            {
                return x.Body;
            }

            protected BlockStmt CreateBlockStmt(NamespaceDecl x)
            {
                return x.Body;
            }

            protected BlockStmt CreateBlockStmt(TryStmt x)
            {
                return x.Body;
            }

            protected BlockStmt CreateBlockStmt(CatchItem x)
            {
                return x.Body;
            }

            protected BlockStmt CreateBlockStmt(FinallyItem x)
            {
                return x.Body;
            }

            private ShortPosition GetControlBlockHeadingEndPos(ShortPosition blockInitPosition)
            {
                // Ends at the last closing parenthesis, else or do at or before the position
                // given.
                return Reformatter.ShortEnd(
                    this.Reformatter.GetTokenPosL(
                        blockInitPosition,
                        Tokens.T_CLOSE_PARENTHESIS, Tokens.T_ELSE, Tokens.T_DO));
            }

            private TextSpan GetBlockPosition(AstNode x, BlockStmt block)
            {
                TextSpan blockPos = new TextSpan();
                // A valid body span is used as it is; otherwise the block is found from the
                // keywords around the statements.
                if (block.Span.IsValid)
                {
                    blockPos = Utils.ToVsTextSpan(block.Span, linebreaks);
                }
                else
                {
                    blockPos = GetBlockPosition(Utils.ToShortPosition(this.GetPosition(x).Start, linebreaks), block.Statements);
                }

                return blockPos;
            }

            protected TextSpan GetBlockPosition(ShortPosition init, IList block)
            {
                TextSpan blockPos = new TextSpan();
                ShortPosition blockInit = new ShortPosition();
                ShortPosition blockEnd = new ShortPosition();

                // Block start is found from the construct's start: after the heading's
                // parentheses, or after else, case or default.
                blockInit = this.Reformatter.GetBlockStartPos(new ShortPosition(init.Line, init.Column));

                if (block.Count > 0)
                {
                    var lastElement = (LangElement)block[block.Count - 1];
                    // The search for the block's end starts on the last character of the last
                    // statement.
                    blockEnd = Utils.ToShortPosition(GetPosition(lastElement).End - 1, linebreaks);
                }
                else
                {
                    // An empty block is searched from its own start.
                    blockEnd = blockInit;
                }

                // The end is the next closing brace, else, elseif or end keyword after that point.
                ShortPosition blockEndFinal = this.Reformatter.GetBlockEndPos(blockEnd);

                blockPos.iStartLine = blockInit.Line;
                blockPos.iStartIndex = blockInit.Column;
                blockPos.iEndLine = blockEndFinal.Line;
                blockPos.iEndIndex = blockEndFinal.Column;

                return blockPos;
            }

            protected bool IsColonBlockMultiline(BlockStmt x)
            {
                // True for a block without a valid span when the current block starts on a
                // different line than the last braced control block ends.
                return !x.Span.IsValid && (ActualBlockPosition.iStartLine != colonBlockPosition.iEndLine);
            }
        }
    }
}
