/*
 * Converts between character offsets and protocol line/column positions, in both directions, using
 * an ILineBreaks table. It also has token-buffer helpers for the formatter. One builds an
 * indentation string that copies the tabs of a line prefix. Another spots unqualified define()
 * calls. Two more work out which text to reformat after a closing brace or a semicolon is typed.
 * Both of those scan the token buffer backwards from the typed position and keep a brace depth
 * count.
 */
using System;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;


namespace Renvilia.LanguageServer.Utils
{
    internal static class SpanUtils
    {
        /// <summary>
        /// Uses the line breaks of the source unit that holds the AST.
        /// </summary>
        public static Renvilia.LanguageServer.Protocol.Range ToRange(this Span span, GlobalCode ast)
        {
            return span.ToRange(ast.ContainingSourceUnit.LineBreaks);
        }

        public static Renvilia.LanguageServer.Protocol.Range ToRange(this Span span, ILineBreaks lines)
        {
            if (span.IsValid)
            {
                return new LanguageServer.Protocol.Range(span.Start.ToPosition(lines), span.End.ToPosition(lines));
            }
            else
            {
                return new LanguageServer.Protocol.Range();
            }
        }

        /// <summary>
        /// Gives a zero-width range at the node's stored line and column. No line-break table is
        /// needed.
        /// </summary>
        public static Renvilia.LanguageServer.Protocol.Range ToRange(this INodeSpan span)
        {
            var position = span.Position.ToPosition();
            return new LanguageServer.Protocol.Range(position, position);
        }

        /// <summary>
        /// Reverses ToRange: each endpoint is turned back into an offset by GetPos.
        /// </summary>
        public static Span ToSpan(this Renvilia.LanguageServer.Protocol.Range range, ILineBreaks lines)
        {
            return Span.FromBounds(range.Start.GetPos(lines), range.End.GetPos(lines));
        }

        public static Renvilia.LanguageServer.Protocol.Position ToPosition(this ShortPosition position)
        {
            return new LanguageServer.Protocol.Position(position.Line, position.Column);
        }

        public static LanguageServer.Protocol.Position ToPosition(this int position, ILineBreaks lines)
        {
            // Offsets at or past the end of the text map to line Count + 1, column 0, which is
            // beyond the last line. For text of length 50, offset 50 gives (Count + 1, 0). A
            // negative offset gives line -1.
            if (position >= lines.TextLength) return new LanguageServer.Protocol.Position(lines.Count + 1, 0);

            if (position < 0) return new LanguageServer.Protocol.Position(-1, 0);

            int line, column;
            lines.GetLineColumnFromPosition(position, out line, out column);
            return new LanguageServer.Protocol.Position(line, column);
        }

        public static int GetPos(this LanguageServer.Protocol.Position pos, ILineBreaks lines)
        {
            // A line past Count maps to offset 0, not to the end of the text. Character is added
            // without checking the line length.
            if (pos.Line > lines.Count)
                return 0;

            return lines.GetLineSpan(pos.Line).Start + pos.Character;
        }

        public static bool IsShortOpenTag(this TokenInfo token)
        {
            // A T_OPEN_TAG only two characters long is the short "<?" form, not "<?php".
            return token.Token == Tokens.T_OPEN_TAG && token.Span.Length == 2;
        }

        public static string GetLineIndentationString(TokensBuffer tokens, ILineBreaks lines, int line, int col)
        {
            // A non-positive column or a negative line gives an empty string.
            if (col <= 0 || line < 0)
                return string.Empty;

            var linespan = lines.GetLineSpan(line);
            // Reads the first col characters of the line. Tabs are kept and every other character
            // becomes a space, so the result lines up with that column. For example, "\tif (" with
            // col 4 gives a tab followed by three spaces.
            var text = tokens.GetText(new Span(linespan.Start, col));

            var stringBuilder = new System.Text.StringBuilder(col);
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\t')
                    stringBuilder.Append('\t');
                else
                    stringBuilder.Append(' ');
            return stringBuilder.ToString();
        }

        public static bool IsDefineCall(LangElement x)
        {
            var call = x as DirectFcnCall;
            // Matches only a direct call that is not a member access and whose name, as written,
            // is exactly "define".
            return call != null && call.IsMemberOf == null && call.FullName.OriginalName == new QualifiedName(new Name("define"));
        }

        public static Span GetFormatRangeOnClosingBracket(TokensBuffer tokens, int position)
        {
            // Starts at the token just before position, normally the brace that was just typed.
            var index = tokens.FindTokenAt(position - 1);
            var levelBrace = 0;

            // Walks backwards. A closing brace raises the depth, and any opening form ("{", "${",
            // "{$") lowers it. When the depth returns to zero, the matching opener has been found.
            // If the starting token is not a closing brace, the depth stays zero and the span
            // starts at that token itself.
            for (; index >= 0; index--)
            {
                var token = tokens[index];
                switch (token.Token)
                {
                    case Tokens.T_RBRACE:
                        levelBrace++;
                        break;
                    case Tokens.T_LBRACE:
                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                    case Tokens.T_CURLY_OPEN:
                        levelBrace--;
                        break;
                }

                if (levelBrace == 0)
                {
                    return Span.FromBounds(token.Span.Start, position);
                }
            }

            // The start of the buffer was reached without the depth returning to zero.
            return Span.Invalid;
        }

        public static Span GetFormatRangeOnSemicolon(TokensBuffer tokens, int position)
        {
            var index = tokens.FindTokenAt(position - 1);
            var levelBrace = 0;
            // way holds the span of the earliest significant token seen so far in the backward
            // scan, which is the current start of the statement.
            var way = Span.Invalid;

            for (; index >= 0; index--)
            {
                var token = tokens[index];
                // Whitespace tokens are skipped before any other check.
                if (token.Token == Tokens.T_WHITESPACE)
                    continue;

                // Once a statement token has been seen at brace depth zero, the next semicolon,
                // open tag or brace marks where the previous statement ended. For "$a = 1;\n$b =
                // 2;" with position after the last ';', the scan skips that ';', moves way back to
                // "$b", then stops at the first ';' and returns from "$b" to position.
                if (levelBrace == 0 && way.IsValid)
                {
                    switch (token.Token)
                    {
                        case Tokens.T_SEMI:
                        case Tokens.T_OPEN_TAG:
                        case Tokens.T_OPEN_TAG_WITH_ECHO:
                        case Tokens.T_RBRACE:
                        case Tokens.T_LBRACE:
                            return Span.FromBounds(way.Start, position);
                    }
                }

                // Semicolons and comments never move the start, so the range does not begin with a
                // comment. Comments are not boundaries either, so the scan goes on past them.
                if (token.Token != Tokens.T_SEMI && token.Token != Tokens.T_COMMENT && token.Token != Tokens.T_DOC_COMMENT)
                    way = token.Span;

                switch (token.Token)
                {
                    case Tokens.T_RBRACE:
                        levelBrace++;
                        break;
                    case Tokens.T_LBRACE:
                    case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                    case Tokens.T_CURLY_OPEN:
                        levelBrace--;
                        break;
                }
            }

            // No boundary was found, so the whole text up to position is formatted.
            return Span.FromBounds(0, position);
        }

    }
}
