/*
 * Computes folding ranges for a tokenized PHP file in one forward pass over its tokens. Delimiter
 * braces and brackets are matched through a stack. Hash region comments and runs of line-start
 * comments are paired through single saved starts. Inline HTML chunks are rescanned into tags,
 * which are matched through a second stack that lasts across chunks, and their lines and columns
 * come from counting newlines in the source. Ranges are added as each closing is found, so the
 * list is in closing order rather than sorted by start.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer
{
    internal static class FoldingHelper
    {
        #region FoldingStart

        /// <summary>
        /// Records where a fold candidate begins; brackets fill OpeningToken, HTML tags fill
        /// TagName and comments fill Category, each using only the fields it needs.
        /// </summary>
        private struct FoldingStart
        {
            public int Line { get; set; }

            public int Column { get; set; }

            /// <summary>
            /// The default value serves as the "nothing open" marker for region and comment starts,
            /// which are reset to default once used.
            /// </summary>
            public bool IsDefault => Line == 0 && Column == 0;

            public TokenCategory Category { get; set; }

            public string TagName { get; set; }

            public Tokens OpeningToken { get; set; }
        }

        #endregion

        /// <summary>
        /// Maps an opening delimiter to the token that closes it; anything else maps to UNKNOWN,
        /// which equals no closing token the caller compares with.
        /// </summary>
        private static Tokens GetClosing(Tokens opening)
        {
            switch (opening)
            {
                case Tokens.T_LBRACKET: return Tokens.T_RBRACKET;
                case Tokens.T_LBRACE: return Tokens.T_RBRACE;
                case Tokens.T_LPAREN: return Tokens.T_RPAREN;
                default: break;
            }

            return Tokens.UNKNOWN;
        }

        /// <summary>
        /// Moves scanned forward to position, counting each newline passed so line and lineStart
        /// stay in step with absolute offsets. For example, with scanned 100, position 110 and a
        /// newline at 104, line grows by one and lineStart becomes 105. A position at or before
        /// scanned changes nothing, so callers must ask for increasing offsets.
        /// </summary>
        private static void AdvanceTo(LanguageServer.Project.TextSource src, int position, ref int scanned, ref int line, ref int lineStart)
        {
            for (; scanned < position; scanned++)
            {
                if (src[scanned] == '\n')
                {
                    line++;
                    lineStart = scanned + 1;
                }
            }
        }

        // Maximum depth for blocks, after that we stop creating fold ranges
        // This prevents strange outlines in deeply nested code
        const int MaxLevel = 16;

        // With large files sometimes we stop creating fold ranges 
        // This prevents big performance drops when we find 
        // an unterminated quote or comment that makes the rest of the file
        // part of one token and creates a huge fold range at the end
        const int MaxLines = 16000;

        public static IEnumerable<FoldingRange> EnumerateFoldingRanges(TokensBuffer tokens)
        {
            // The cast requires the buffer to have been built over a project TextSource, which
            // supplies character indexing and GetText over absolute offsets.
            var src = (LanguageServer.Project.TextSource)tokens.Source;
            var lines = src.Lines;

            SimpleHtmlScaner htmlScanner = new SimpleHtmlScaner();
            var openingTokenStack = new Stack<FoldingStart>();  // Stack of opened regions based on brackets 
            var openingItemStack = new Stack<FoldingStart>();   // Stack of opened regions based on html tag names
            FoldingStart lastRegionOpening = default;           // Last opened region
            FoldingStart continuousCommentOpening = default;    // Last opened continuous comment (multiple one-line comments)
            FoldingStart lastLineComment = default;             // Last seen line comment
            var result = new List<FoldingRange>();
            // Starting at -1 makes the first token always count as a new line, so the line start
            // and the flag get set.
            int currentLine = -1;
            int currentLineStart = 0;
            bool onlyWhiteSpaceAndDelimiters = false;           // Set to false when we find anything that's not one of these

            foreach (var token in tokens)
            {
                if (token.Line != currentLine)
                {
                    currentLine = token.Line;
                    currentLineStart = token.Span.Start;
                    // Each line starts out eligible for region and comment folding; the flag drops
                    // once a non-whitespace token appears on it.
                    onlyWhiteSpaceAndDelimiters = true;

                    // Past the cap the loop stops and the ranges found so far are returned;
                    // brackets, regions and comment runs still open produce nothing.
                    if (currentLine > MaxLines)
                    {
                        break;
                    }
                }

                switch (token.Token)
                {
                    case Tokens.T_LBRACKET:
                    case Tokens.T_LBRACE:

                        // Only tokens categorized as delimiters count, so braces with another
                        // category neither open nor close a block.
                        if (token.Category == TokenCategory.Delimiter)
                        {
                            // The column is taken at the end of the bracket, so the fold begins
                            // just after it and the bracket itself stays visible.
                            var opening = new FoldingStart
                            {
                                Line = token.Line,
                                Column = token.Span.End - currentLineStart,
                                OpeningToken = token.Token
                            };

                            openingTokenStack.Push(opening);
                        }

                        break;
                    case Tokens.T_RBRACE:
                    case Tokens.T_RBRACKET:

                        if (token.Category != TokenCategory.Delimiter)
                        {
                            break;
                        }

                        FoldingStart starter;
                        bool matched = false;

                        // Pops until an opener of the matching kind; unmatched openers above it
                        // are discarded along the way. If none matches, the stack ends up empty
                        // and nothing is emitted.
                        while (openingTokenStack.TryPop(out starter))
                        {
                            if (GetClosing(starter.OpeningToken) == token.Token)
                            {
                                matched = true;
                                break;
                            }
                        }

                        if (!matched)
                        {
                            break;
                        }

                        if (starter.Line >= token.Line)
                        {
                            // Opening bracket is on the same line as closing bracket
                            break;
                        }

                        // Depth is the count left after popping, so a block with 16 or more
                        // enclosing openers is skipped while its outer blocks still fold.
                        if (openingTokenStack.Count >= MaxLevel)
                        {
                            // Maximum block level reached, we skip this one
                            break;
                        }

                        var folding = new FoldingRange
                        {
                            startLine = starter.Line,
                            startCharacter = starter.Column,
                            endLine = token.Line - 1,
                            endCharacter = int.MaxValue
                        };

                        result.Add(folding);

                        break;

                    case Tokens.T_COMMENT:
                    case Tokens.T_DOC_COMMENT:

                        // Only comments with nothing but whitespace before them on their line are
                        // considered for regions or comment runs.
                        if (!onlyWhiteSpaceAndDelimiters)
                        {
                            break;
                        }

                        // A hash comment is checked only for region markers and never joins a
                        // comment run.
                        if (src[token.Span.Start] == '#')
                        {
                            var text = src.GetText(token.Span);

                            // Regions do not nest: while one is open, further #region lines are
                            // ignored until an #endregion closes it.
                            if (lastRegionOpening.IsDefault)
                            {
                                if (!text.StartsWith("#region"))
                                {
                                    break;
                                }

                                lastRegionOpening = new FoldingStart
                                {
                                    Line = token.Line,
                                    Column = token.Span.Start - currentLineStart,
                                    Category = token.Category,
                                };
                            }
                            else
                            {
                                if (!text.StartsWith("#endregion"))
                                {
                                    break;
                                }

                                // The end character is the column of the #endregion comment plus
                                // its length, which is the end of that comment's text.
                                result.Add(new FoldingRange
                                {
                                    startLine = lastRegionOpening.Line,
                                    startCharacter = lastRegionOpening.Column,
                                    endLine = token.Line,
                                    endCharacter = token.Span.Start - currentLineStart + token.Span.Length,
                                    kind = "region"
                                });

                                lastRegionOpening = default;
                            }

                            break;
                        }

                        // Multiple one-line comments, create a range out of all of them
                        if (continuousCommentOpening.IsDefault)
                        {
                            continuousCommentOpening = new FoldingStart
                            {
                                Line = token.Line,
                                Column = token.Span.Start - currentLineStart,
                                Category = token.Category,
                            };
                        }

                        // The column is the comment's end, so a comment fold stops after the last
                        // character of the last comment.
                        lastLineComment = new FoldingStart
                        {
                            Line = token.Line,
                            Column = token.Span.End - currentLineStart,
                            Category = token.Category,
                        };

                        break;

                    case Tokens.T_INLINE_HTML:

                        // The scanner receives the chunk text and its absolute start, and the item
                        // spans it returns are read as absolute offsets into src.
                        htmlScanner.Initialize(src.GetText(token.Span), token.Span.Start);
                        int htmlLine = currentLine;
                        int htmlLineStart = currentLineStart;
                        // Line tracking restarts at each chunk's start, but openingItemStack
                        // persists, so a tag opened in one HTML chunk can close in a later one
                        // after PHP code.
                        int htmlScanned = token.Span.Start;

                        while (htmlScanner.TokensAvailable)
                        {
                            var item = htmlScanner.GetNextToken();
                            AdvanceTo(src, item.Span.Start, ref htmlScanned, ref htmlLine, ref htmlLineStart);

                            switch (item.Category)
                            {
                                case SimpleHtmlScaner.HtmlTokenCategory.StartTag:

                                    // A start tag is recorded only when the next scanner token is
                                    // a tag name; that token is consumed here either way.
                                    var name = htmlScanner.GetNextToken();

                                    if (name.Category == SimpleHtmlScaner.HtmlTokenCategory.TagName)
                                    {
                                        openingItemStack.Push(new FoldingStart
                                        {
                                            Line = htmlLine,
                                            Column = item.Span.Start - htmlLineStart,
                                            TagName = src.GetText(name.Span),
                                        });
                                    }

                                    break;

                                case SimpleHtmlScaner.HtmlTokenCategory.EndTag:

                                    // Only an end tag token exactly two characters long closes an
                                    // element, and it closes the most recently opened tag whatever
                                    // its name.
                                    if (item.Span.Length == 2
                                        && openingItemStack.TryPop(out starter))
                                    {
                                        // A tag that opens and closes on the same line makes no
                                        // fold.
                                        if (starter.Line < htmlLine)
                                        {
                                            result.Add(new FoldingRange
                                            {
                                                startLine = starter.Line,
                                                startCharacter = starter.Column,
                                                endLine = htmlLine,
                                                endCharacter = item.Span.End - htmlLineStart + 1
                                            });
                                        }
                                    }

                                    break;

                                case SimpleHtmlScaner.HtmlTokenCategory.ClosingTagSign:

                                    var tag = htmlScanner.GetNextToken();

                                    if (tag.Category != SimpleHtmlScaner.HtmlTokenCategory.TagName)
                                    {
                                        break;
                                    }

                                    var tagName = src.GetText(tag.Span);

                                    // Pops until a start with the same name, dropping unmatched
                                    // starts on the way so unclosed inner tags do not block the
                                    // outer one; with no match the stack is emptied.
                                    while (true)
                                    {
                                        if (!openingItemStack.TryPop(out starter))
                                        {
                                            break;
                                        }

                                        if (starter.TagName != tagName)
                                        {
                                            continue;
                                        }

                                        if (starter.Line < htmlLine)
                                        {
                                            // The end character is two past the column where the
                                            // name ends: a name ending at column 12 gives 14.
                                            result.Add(new FoldingRange
                                            {
                                                startLine = starter.Line,
                                                startCharacter = starter.Column,
                                                endLine = htmlLine,
                                                endCharacter = tag.Span.End + 1 - htmlLineStart + 1
                                            });
                                        }

                                        break;
                                    }

                                    break;

                                // HTML comments create no folds.
                                case SimpleHtmlScaner.HtmlTokenCategory.Comment:

                                    break;

                                default:
                                    break;
                            }
                        }

                        break;
                }

                // This runs after the switch, so a comment token clears the flag too, and later
                // comments on the same line cannot start or join a run.
                if (!token.IsWhitespace)
                {
                    onlyWhiteSpaceAndDelimiters = false;
                }

                // Detection of neighboring one-line comments (not block comments /*...*/)
                if (!continuousCommentOpening.IsDefault
                    && token.Category != TokenCategory.WhiteSpace
                    && token.Category != continuousCommentOpening.Category)
                {
                    if (continuousCommentOpening.Line < lastLineComment.Line - 1)
                    {
                        result.Add(new FoldingRange
                        {
                            startLine = continuousCommentOpening.Line,
                            startCharacter = continuousCommentOpening.Column,
                            endLine = lastLineComment.Line,
                            endCharacter = lastLineComment.Column,
                            kind = "comment",
                        });
                    }

                    // Resetting lets the next line-start comment begin a new run.
                    continuousCommentOpening = default;
                }
            }

            return result;
        }
    }
}
