/*
 * Finds the ranges of Smarty blocks in template text in one pass, each running from a left
 * separator through its right separator. Comment blocks use the separators joined with an
 * asterisk. Separators inside double-quoted strings within a block are ignored, and blocks between
 * an opening and a closing literal tag are dropped. A block still open at the end of the text runs
 * to the end.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Smarty
{
    /// <summary>
    /// Represents a block in Smarty syntax with the left and right separator.
    /// </summary>
    /// <remarks>Block range includes separators.</remarks>
    public struct SmartyBlock
    {
        public readonly Text.Span Range;
        public readonly int LeftSeparatorLength;
        /// <summary>
        /// Zero for a block still open at the end of the text; comment blocks still record the
        /// plain separator lengths.
        /// </summary>
        public readonly int RightSeparatorLength;

        public SmartyBlock(Text.Span range, int leftSeparatorLength, int rightSeparatorLength)
        {
            Range = range;
            LeftSeparatorLength = leftSeparatorLength;
            RightSeparatorLength = rightSeparatorLength;
        }
    }

    /// <summary>
    /// Locates Smarty blocks in text
    /// </summary>
    public static class SmartyBlocks
    {
        private const string _literal = "literal";
        private const string _stringSeparator = "\"";
        private const string _stringEscape = "\\\"";
        private const string _comment = "*";

        public static IList<SmartyBlock> LocateSmartyBlocks(string code,
            string leftSeparator = SmartySimpleLexer.OpenSeparator,
            string rightSeparator = SmartySimpleLexer.CloseSeparator)
        {
            var commentLeftSeparator = leftSeparator + _comment;
            var commentRightSeparator = _comment + rightSeparator;
            var blocks = new List<SmartyBlock>();
            var start = -1;
            var blockLeftSeparator = leftSeparator;
            var blockRightSeparator = rightSeparator;
            // Position of "literal" in the last opening literal tag, or -1 when no literal section
            // is active.
            var recentLiteral = -1;
            var openString = false;

            for (var index = 0; index < code.Length; index++)
            {
                // Quotes count only inside a block, and a quote right after a backslash does not
                // toggle string state.
                if (start != -1 && code.ContainsAt(_stringSeparator, index))
                {
                    if (index == 0 || !code.ContainsAt(_stringEscape, index - 1))
                    {
                        openString = !openString;
                    }
                }

                if (!openString)
                {
                    if (start != -1 && code.ContainsAt(blockRightSeparator, index))
                    {
                        // With default separators, in "a{$x}b" the block opens at 1 and closes at
                        // 4, giving start 1 and length 4, which is the text "{$x}".
                        var range = new Text.Span(start, index - start + blockRightSeparator.Length);

                        // During a literal section only the block holding the recorded position is
                        // kept, and that block is the opening tag itself.
                        if (recentLiteral == -1 || range.Contains(recentLiteral))
                        {
                            blocks.Add(new SmartyBlock(range, leftSeparator.Length, rightSeparator.Length));
                        }

                        start = -1;
                        index += blockRightSeparator.Length - 1;
                    }
                    else if (start >= 0 && code.ContainsAt(_literal, index))
                    {
                        // A slash right after the block's left separator marks a closing tag,
                        // which ends the section.
                        recentLiteral = code[start + blockLeftSeparator.Length] == '/' ? -1 : index;
                    }
                    else if (start < 0)
                    {
                        // The comment opener is tested first because it begins with the plain left
                        // separator.
                        if (code.ContainsAt(commentLeftSeparator, index))
                        {
                            blockLeftSeparator = commentLeftSeparator;
                            blockRightSeparator = commentRightSeparator;
                            start = index;
                            index += blockLeftSeparator.Length - 1;
                        }
                        else if (code.ContainsAt(leftSeparator, index))
                        {
                            blockLeftSeparator = leftSeparator;
                            blockRightSeparator = rightSeparator;
                            start = index;
                            index += blockLeftSeparator.Length - 1;
                        }
                    }
                }
            }

            if (start >= 0)
            {
                var range = new Text.Span(start, code.Length - start);
                blocks.Add(new SmartyBlock(range, leftSeparator.Length, 0));

            }

            return blocks;
        }
    }
}
