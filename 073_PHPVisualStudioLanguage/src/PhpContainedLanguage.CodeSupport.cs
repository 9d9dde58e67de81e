/*
 * Reports no code-behind class and lists the PHP blocks of a text buffer for the host. The
 * `PhpContainedLanguage` members fill their out parameters with empty values and return E_NOTIMPL.
 * `CodeBlocksEnumerator` scans the whole buffer once, when it is constructed, and maps each
 * block's character offsets to line and column spans. It then hands the spans out through a cursor
 * (`Next`, `Skip`, `Reset`). A clone shares the block list but gets its own copy of the cursor.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language
{
    public partial class PhpContainedLanguage
    {
        /// <summary>
        /// PHP pages have no code-behind class, so there is no base class to report.
        /// </summary>
        public int GetBaseClassName(string pszClassName, out string pbstrBaseClassName)
        {
            // Out parameters must be assigned before returning, even though the caller only sees
            // E_NOTIMPL.
            pbstrBaseClassName = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// PHP pages have no code-behind class, so there are no members to list.
        /// </summary>
        public int GetMembers(string pszClassName, uint dwFlags, out int pcMembers, out IntPtr ppbstrDisplayNames, out IntPtr ppbstrMemberIDs)
        {
            pcMembers = 0;
            ppbstrDisplayNames = IntPtr.Zero;
            ppbstrMemberIDs = IntPtr.Zero;
            return VSConstants.E_NOTIMPL;
        }
    }

    /// <summary>
    /// Enumerates the PHP blocks (<c>&lt;?php ... ?&gt;</c>, <c>&lt;?= ... ?&gt;</c>, <c>&lt;? ... ?&gt;</c>) of a buffer, the code between the tags,
    /// with their order as the cookie.
    /// </summary>
    internal sealed class CodeBlocksEnumerator : IVsEnumCodeBlocks
    {
        /// <summary>
        /// Filled once by FindBlocks and shared with every clone; nothing here changes it after
        /// construction.
        /// </summary>
        readonly List<TextSpanAndCookie> _blocks;
        /// <summary>
        /// Index of the next block to hand out, from 0 up to _blocks.Count.
        /// </summary>
        int _index;

        public CodeBlocksEnumerator(IVsTextLines lines)
            : this(FindBlocks(lines), 0)
        {
        }

        CodeBlocksEnumerator(List<TextSpanAndCookie> blocks, int index)
        {
            _blocks = blocks;
            _index = index;
        }

        static List<TextSpanAndCookie> FindBlocks(IVsTextLines lines)
        {
            var blocks = new List<TextSpanAndCookie>();
            // If the buffer cannot be read, the list stays empty and the enumerator yields
            // nothing.
            if (ErrorHandler.Failed(lines.GetLastLineIndex(out int lastLine, out int lastIndex)) ||
                ErrorHandler.Failed(lines.GetLineText(0, 0, lastLine, lastIndex, out string text)))
            {
                return blocks;
            }

            int position = 0;
            // Works on character offsets of the whole text. For "a<?php echo 1; ?>b", "<?" is
            // found at 1, the start moves to 6 past "php", "?>" is found at 15, and the span
            // covers " echo 1; ".
            while ((position = text.IndexOf("<?", position, StringComparison.Ordinal)) >= 0)
            {
                int start = position + 2;
                // The "php" match ignores case, so "<?PHP" is skipped too; for "<?=" only the '='
                // is skipped, and a short tag starts right after "<?".
                if (string.Compare(text, start, "php", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    start += 3;
                }
                else if (start < text.Length && text[start] == '=')
                {
                    start++;
                }

                int end = text.IndexOf("?>", start, StringComparison.Ordinal);
                // A block without a closing "?>" runs to the end of the text.
                if (end < 0)
                {
                    end = text.Length;
                }

                lines.GetLineIndexOfPosition(start, out int startLine, out int startColumn);
                lines.GetLineIndexOfPosition(end, out int endLine, out int endColumn);
                // The cookie is the block's index in the list, so the blocks get 0, 1, 2 and so
                // on, in document order.
                blocks.Add(new TextSpanAndCookie
                {
                    ulHTMLCookie = (uint)blocks.Count,
                    CodeSpan = new TextSpan { iStartLine = startLine, iStartIndex = startColumn, iEndLine = endLine, iEndIndex = endColumn },
                });

                // The next search starts after the two characters of "?>".
                position = end + 2;
            }

            return blocks;
        }

        /// <summary>
        /// Copies up to celt blocks, also bounded by the length of rgelt. It returns S_OK only when
        /// exactly celt were fetched: with 2 blocks left and celt 3, it fetches 2 and returns
        /// S_FALSE.
        /// </summary>
        public int Next(uint celt, TextSpanAndCookie[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < celt && _index < _blocks.Count && rgelt != null && pceltFetched < rgelt.Length)
            {
                rgelt[pceltFetched++] = _blocks[_index++];
            }

            return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Skip(uint celt)
        {
            // Clamped at the end of the list. It returns S_FALSE once the cursor reaches the end,
            // even when all celt were skipped: with 3 blocks, index 1 and Skip(2), the index
            // becomes 3 and the result is S_FALSE.
            _index = (int)Math.Min(_blocks.Count, _index + celt);
            return _index < _blocks.Count ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Reset()
        {
            _index = 0;
            return VSConstants.S_OK;
        }

        public int Clone(out IVsEnumCodeBlocks ppEnum)
        {
            // The clone shares the block list but starts with a copy of the current cursor and
            // advances independently.
            ppEnum = new CodeBlocksEnumerator(_blocks, _index);
            return VSConstants.S_OK;
        }
    }
}
