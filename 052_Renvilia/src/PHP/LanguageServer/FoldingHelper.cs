/*
 * Produces folding ranges for a language-server client from PHP code. A run of leading use
 * statements in the AST becomes one "imports" fold. A single pass over the token buffer yields
 * folds for region comments, heredocs, multi-line array(...) literals, braces and brackets,
 * alternative-syntax colon blocks, and runs of adjacent comments. The token pass keeps a
 * label-searchable list of open regions, a stack shared by parentheses and colon blocks, a stack
 * for braces and brackets, and single slots for the open heredoc and the current comment run.
 * Blade templates are handed to a generic resolver through a small adapter that supplies text and
 * offset-to-position conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Formatter.Blade;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.Text.Snapshot;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer
{
    internal static class FoldingHelper
    {
        /// <summary>
        /// Adapts the generic Blade resolver to snapshots and protocol folding ranges by supplying
        /// the snapshot text, offset-to-position conversion and range construction; it is used only
        /// through s_Instance.
        /// </summary>
        private sealed class VSCBladeFoldingResolver : BladeFoldingResolver<ITextSnap, Renvilia.PHP.LanguageServer.Protocol.FoldingRange>
        {
            private VSCBladeFoldingResolver()
            {
            }

            protected override Renvilia.PHP.LanguageServer.Protocol.FoldingRange CreateFoldingRange(ShortPosition start, ShortPosition end)
            {
                return new Renvilia.PHP.LanguageServer.Protocol.FoldingRange(new Range(start, end));
            }

            protected override string GetText(ITextSnap snapshot)
            {
                return snapshot.GetText();
            }

            protected override ShortPosition ToPosition(ITextSnap snapshot, int offset)
            {
                return (ShortPosition)offset.ToPosition(snapshot);
            }

            public static readonly VSCBladeFoldingResolver s_Instance = new VSCBladeFoldingResolver();
        }

        /// <summary>
        /// Maps an opening token to the token that ends its block: a brace, parenthesis or bracket
        /// to its pair, and an alternative-syntax keyword (if, while, for, switch, declare) to its
        /// end keyword. Any other token maps to 0, which TryGetClosing reports as false.
        /// </summary>
        private static Tokens GetClosing(Tokens token)
        {
            switch (token)
            {
                case Tokens.T_LBRACE: return Tokens.T_RBRACE;
                case Tokens.T_LPAREN: return Tokens.T_RPAREN;
                case Tokens.T_LBRACKET: return Tokens.T_RBRACKET;
                case Tokens.T_IF: return Tokens.T_ENDIF;
                case Tokens.T_WHILE: return Tokens.T_ENDWHILE;
                case Tokens.T_FOR: return Tokens.T_ENDFOR;
                case Tokens.T_SWITCH: return Tokens.T_ENDSWITCH;
                case Tokens.T_DECLARE: return Tokens.T_ENDDECLARE;
                default: return 0;
            }
        }

        private static bool TryGetClosing(Tokens token, out Tokens closing)
        {
            return (closing = GetClosing(token)) != 0;
        }

        /// <summary>
        /// Matches a comment's first word against prefix, ignoring case, after trimming trailing
        /// whitespace and leading '#', '/', space and tab characters; the text after the first
        /// space or tab, trimmed, becomes the label. For "// region Helpers" the span is "region
        /// Helpers", sep is 6, label is "Helpers" and the word "region" matches; "#endregion" gives
        /// label "" and matches "endregion". The label is set even when the word does not match.
        /// </summary>
        private static bool HasPrefix(ITextSnap snapshot, TokenInfo token, ReadOnlySpan<char> prefix, [MaybeNullWhen(false)] out string label)
        {
            label = null;

            // Ensures GetTextAsSpan is only asked for a span that lies within the snapshot text.
            if (token.Span.Start < 0 || token.Span.End > snapshot.TextLength)
            {
                return false;
            }

            var span = snapshot.GetTextAsSpan(token.Span).TrimEnd().TrimStart("#/ \t".AsSpan());
            if (span.IsEmpty)
            {
                return false;
            }

            var sep = span.IndexOfAny(" \t".AsSpan());

            if (sep < 0)
            {
                label = "";
            }
            else
            {
                label = span.Slice(sep + 1).TrimStart().ToString();
                span = span.Slice(0, sep);
            }

            return span.Equals(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks backwards from index over whitespace and comments and reports whether the first
        /// significant token found is token; reaching the start without finding one gives false.
        /// </summary>
        private static bool IsAfter(TokensBuffer tokens, int index, Tokens token)
        {
            do
            {
                var ti = tokens[--index];
                if (!ti.IsWhitespace && !ti.IsComment)
                {
                    return ti.Token == token;
                }
            } while (index > 0);

            return false;
        }

        /// <summary>
        /// Decides whether the colon at i opens an alternative-syntax block. It skips back over
        /// whitespace and comments, steps back across a balanced parenthesised condition if one
        /// precedes, skips again, and tests the keyword found. For "if ($a):" the scan goes from
        /// ':' to ')', past the matching '(', and lands on T_IF, so t is T_IF and the result is
        /// true; "else:" lands on T_ELSE, which has no closing, so the result is false.
        /// </summary>
        private static bool IsColonBlock(TokensBuffer tokens, int i, out Tokens t)
        {
            i--;
            // Limits the backward parenthesis scan to 512 tokens, clamped at 0.
            int fini = Math.Max(0, i - 512);

            while (tokens[i].IsWhitespace || tokens[i].IsComment) { i--; }

            if (tokens[i].Token == Tokens.T_RPAREN)
            {
                int depth = 0;

                do
                {
                    switch (tokens[i].Token)
                    {
                        case Tokens.T_RPAREN: depth++; break;
                        case Tokens.T_LPAREN: depth--; break;
                    }
                    // When the loop ends, i is one token before the matching '('.
                    i--;
                } while (depth > 0 && i >= fini);
            }

            while (tokens[i].IsWhitespace || tokens[i].IsComment) { i--; }

            t = tokens[i].Token;
            return TryGetClosing(t, out _);
        }

        /// <summary>
        /// Starts a brace or bracket fold at the end of the last significant token before it rather
        /// than at the brace itself. In "function f()" followed by "{" on the next line, the fold
        /// therefore begins after ")" on the header line. The column is that token's end offset
        /// minus its line's start offset.
        /// </summary>
        private static Position AdjustOpeningPosition(TokensBuffer tokens, int index)
        {
            TokenInfo token; do { token = tokens[--index]; } while (token.IsWhitespace || token.IsComment);
            return new Position(token.Line, token.Span.End - tokens.Source.GetLineSpan(token.Line).Start);
        }

        /// <summary>
        /// Builds a fold from the recorded start to position and maps it through the TextMapping
        /// into source coordinates; kind stays null for plain code folds.
        /// </summary>
        private static Renvilia.PHP.LanguageServer.Protocol.FoldingRange CreateFolding(FoldingStart s, Position position, TextMapping mapping, string kind = null)
        {
            return new Renvilia.PHP.LanguageServer.Protocol.FoldingRange(
                mapping.MapToSourceRange(new Range(s.Position, position)),
                kind);
        }

        /// <summary>
        /// Runs the shared Blade resolver on the snapshot and adds its folds to result.
        /// </summary>
        public static void CollectBladeFolding(List<Renvilia.PHP.LanguageServer.Protocol.FoldingRange> result, ITextSnap snapshot, IProject project, bool ignoreErrors = false)
        {
            VSCBladeFoldingResolver.s_Instance.CollectBladeFolding(result, snapshot, project, ignoreErrors);
        }

        /// <summary>
        /// A null result throws, while a missing source unit, AST or statement list simply adds
        /// nothing.
        /// </summary>
        public static void CollectFoldingRanges(List<Renvilia.PHP.LanguageServer.Protocol.FoldingRange> result, PhpSourceUnit sourceUnit)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            if (sourceUnit == null || sourceUnit.Ast == null || sourceUnit.Ast.Statements == null)
            {
                return;
            }

            CollectUseRanges(
                result,
                sourceUnit.Ast.Statements,
                sourceUnit.TextSnapshot,
                sourceUnit.Code?.CurrentSnapshot);
        }

        /// <summary>
        /// Scans statements in order, skipping empty, echo and declare statements, recording the
        /// first and last use statement, and recursing into namespace bodies so that each namespace
        /// can add its own fold. The scan stops at the first statement of any other kind. A fold is
        /// added only when at least two use statements were seen, since first and last must differ.
        /// </summary>
        private static void CollectUseRanges(
            List<Renvilia.PHP.LanguageServer.Protocol.FoldingRange> result,
            Statement[] statements,
            ITextSnap astSnapshot,
            ITextSnap currentSnapshot)
        {
            if (statements == null)
            {
                return;
            }

            UseStatement first = null;
            UseStatement last = null;

            for (int i = 0; i < statements.Length; i++)
            {
                var stmt = statements[i];

                if (stmt is EmptyStmt || stmt is EchoStmt || stmt is DeclareStmt)
                {
                    continue;
                }
                else if (stmt is UseStatement u)
                {
                    first ??= u;
                    last = u;
                }
                else if (stmt is NamespaceDecl ns)
                {
                    CollectUseRanges(result, ns.Body?.Statements, astSnapshot, currentSnapshot);
                }
                else
                {
                    break;
                }
            }

            if (first != null && first != last)
            {
                var span = Span.FromBounds(first.Span.Start, last.Span.End);

                // When the AST was parsed from an older snapshot of the same buffer, the span is
                // tracked forward so that the range matches the current text.
                if (currentSnapshot != null && astSnapshot != currentSnapshot
                    && astSnapshot.Owner == currentSnapshot.Owner)
                {
                    span = span.TrackSpan(astSnapshot, currentSnapshot, true, false);
                }

                var range = span.ToRange(currentSnapshot ?? astSnapshot);

                result.Add(new Renvilia.PHP.LanguageServer.Protocol.FoldingRange(range, "imports"));
            }
        }

        /// <summary>
        /// The position where a pending fold begins, along with what opened it: a token kind, or a
        /// label for regions.
        /// </summary>
        private struct FoldingStart
        {
            public Position Position;
            public TokenCategory Category;
            public Tokens OpeningToken;
            public string Label;

            public int Line => Position.Line;
            public int Column => Position.Character;
            public bool IsDefault => Line == 0 && Column == 0;
        }

        /// <summary>
        /// The search runs from newest to oldest, so the innermost matching region closes first.
        /// When no entry matches, false is returned and the endregion comment adds no fold.
        /// </summary>
        private static bool PopRegion(List<FoldingStart> list, string label, out FoldingStart start)
        {
            // pops last region with the specified label, or the last region

            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrEmpty(label) || string.Equals(list[i].Label, label, StringComparison.OrdinalIgnoreCase))
                {
                    start = list[i];
                    list.RemoveAt(i);
                    return true;
                }
            }

            start = default;
            return false;
        }

        /// <summary>
        /// Runs a single pass over the tokens until EOF, adding folds as closers are met. Folds end
        /// at column 0 of the line before the closer so that the closing line stays visible.
        /// </summary>
        public static void CollectFoldingRanges(List<Renvilia.PHP.LanguageServer.Protocol.FoldingRange> result, TokensBuffer tokens, TextMapping mapping)
        {
            if (result == null) { throw new ArgumentNullException(nameof(result)); }

            var snapshot = tokens.Source;
            using (ListPool<FoldingStart>.Scoped(out var stack))
            using (StackPool<FoldingStart>.Scoped(out var phpStack))
            using (StackPool<FoldingStart>.Scoped(out var curlies))
            {
                FoldingStart heredoc = default;
                FoldingStart comment = default;
                FoldingStart commentEnd = default;

                // offset is the start of the first token on the current line and serves as the
                // line start when computing columns; first stays true until a non-whitespace token
                // appears on the line.
                int line = -1;
                int offset = 0;
                bool first = true;

                for (int index = 0; ; index++)
                {
                    var token = tokens[index];
                    if (token.Token == Tokens.EOF)
                    {
                        break;
                    }

                    bool wasRegion = false;

                    if (token.Line != line)
                    {
                        line = token.Line;
                        offset = token.Span.Start;
                        first = true;

                        if (line > 16000)
                        {
                            // file is too big to process - better to give up instead of being slow
                            return;
                        }
                    }

                    switch (token.Token)
                    {
                        case Tokens.T_COMMENT:
                            // Region markers count only when the comment is the first
                            // non-whitespace token on its line.
                            if (first && token.Span.End <= snapshot.TextLength && HasPrefix(snapshot, token, "region".AsSpan(), out var label))
                            {
                                wasRegion = true;

                                stack.Add(new FoldingStart { Position = new Position(token.Line, token.Span.Start - offset), Category = token.Category, Label = label });
                            }
                            else if (first && token.Span.End <= snapshot.TextLength && HasPrefix(snapshot, token, "endregion".AsSpan(), out label) &&
                                PopRegion(stack, label, out var s))
                            {
                                wasRegion = true;

                                // The region ends at the end of the line before the endregion
                                // comment. The column is the length of that previous line without
                                // its line break, so the closing marker stays visible.
                                result.Add(CreateFolding(s, new Position(token.Line - 1, snapshot.GetLineAsSpan(token.Line - 1).Length), mapping, "region"));
                            }
                            break;

                        case Tokens.T_START_HEREDOC:
                            // The +3 moves the fold start past the "<<<" of the heredoc opener.
                            heredoc = new FoldingStart { Position = new Position(token.Line, token.Span.Start - offset + 3), Category = token.Category };
                            break;

                        case Tokens.T_END_HEREDOC:
                            // A heredoc end without a recorded start is ignored.
                            if (!heredoc.IsDefault)
                            {
                                result.Add(CreateFolding(heredoc, new Position(token.Line, token.Span.End - offset), mapping));
                                heredoc = default;
                            }
                            break;

                        case Tokens.T_LPAREN:
                            // Tags the entry with T_ARRAY when the array keyword precedes the
                            // parenthesis, because only array(...) literals fold on ')'.
                            phpStack.Push(new FoldingStart { Position = new Position(token.Line, token.Span.End - offset), OpeningToken = IsAfter(tokens, index, Tokens.T_ARRAY) ? Tokens.T_ARRAY : token.Token });
                            break;

                        case Tokens.T_RPAREN:
                            if (phpStack.TryPop(out var startingParen) &&
                                startingParen.OpeningToken == Tokens.T_ARRAY &&
                                startingParen.Line < token.Line - 1)
                            {
                                // the open parent is an array

                                if (phpStack.Count < 16)
                                {
                                    result.Add(CreateFolding(startingParen, new Position(token.Line - 1, 0), mapping));
                                }
                            }
                            break;

                        case Tokens.T_LBRACKET:
                        case Tokens.T_LBRACE:
                            // Braces and brackets of any other token category are not tracked.
                            if (token.Category == TokenCategory.OperatorDelimiter)
                            {
                                curlies.Push(new FoldingStart { Position = AdjustOpeningPosition(tokens, index), OpeningToken = token.Token });
                            }
                            break;

                        case Tokens.T_RBRACKET:
                        case Tokens.T_RBRACE:
                            if (token.Category == TokenCategory.OperatorDelimiter)
                            {
                                // Discards openers until one whose closing matches this token is
                                // found, so mismatched openers are dropped.
                                while (curlies.TryPop(out var startingCurly))
                                {
                                    if (GetClosing(startingCurly.OpeningToken) == token.Token)
                                    {
                                        // Do not fold if on consecutive lines
                                        if (startingCurly.Line >= token.Line - 1 || curlies.Count >= 16)
                                        {
                                            break;
                                        }
                                        result.Add(CreateFolding(startingCurly, new Position(token.Line - 1, 0), mapping));
                                        break;
                                    }
                                    // recover from invalid scope termination
                                }
                            }
                            break;

                        case Tokens.T_COLON:
                            // The pushed OpeningToken is the block keyword such as T_IF; the end
                            // keyword is later matched through TryGetClosing.
                            if (IsColonBlock(tokens, index, out var closing))
                            {
                                phpStack.Push(new FoldingStart { Position = new Position(token.Line, token.Span.End - offset), OpeningToken = closing });
                            }
                            break;

                        case Tokens.T_ENDIF:
                        case Tokens.T_ENDWHILE:
                        case Tokens.T_ENDFOR:
                        case Tokens.T_ENDSWITCH:
                        case Tokens.T_ENDDECLARE:
                            // Pops one entry and folds only if its keyword's end token is this
                            // token and at least one line separates them.
                            if (phpStack.TryPop(out startingParen) &&
                                TryGetClosing(startingParen.OpeningToken, out var currentClosing) &&
                                currentClosing == token.Token &&
                                startingParen.Line < token.Line - 1)
                            {
                                result.Add(CreateFolding(startingParen, new Position(token.Line - 1, 0), mapping));
                            }
                            break;
                    }

                    if (!comment.IsDefault && !token.IsWhitespace)
                    {
                        if (wasRegion || token.Token != comment.OpeningToken)
                        {
                            if (comment.Line < commentEnd.Line - 1)
                            {
                                result.Add(CreateFolding(comment, new Position(commentEnd.Line, commentEnd.Column), mapping, "comment"));
                            }
                            comment = default;
                        }
                    }

                    // Non-region comments start a run if none is open and always move commentEnd
                    // to the end of the latest comment.
                    if (token.IsComment && !wasRegion)
                    {
                        // comments starting with '#' are skipped
                        if (snapshot.GetTextAsSpan(token.Span)[0] != '#')
                        {
                            if (comment.IsDefault)
                            {
                                comment = new FoldingStart
                                {
                                    Position = new Position(token.Line, token.Span.Start - offset),
                                    Category = token.Category,
                                    OpeningToken = token.Token,
                                };
                            }

                            commentEnd = new FoldingStart
                            {
                                Position = new Position(token.Line, token.Span.End - offset),
                                Category = token.Category,
                            };
                        }
                    }

                    // Whitespace leaves first set, so an indented region comment still counts as
                    // first on its line.
                    if (!token.IsWhitespace)
                    {
                        first = false;
                    }
                }
            }
        }
    }
}
