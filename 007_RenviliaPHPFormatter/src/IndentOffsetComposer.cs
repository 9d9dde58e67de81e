using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using Tokens = Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Calculates indentation offsets measured against a base indentation level.
    /// </summary>
    internal class IndentOffsetComposer : IndentCountingComposer
    {
        /// <summary>
        /// Each entry belongs to one reopened code block; entries stay until the context level
        /// drops below the level recorded when they were pushed.
        /// </summary>
        private readonly Stack<OpenTagInfo> _openTagsOffsets = new();
        /// <summary>
        /// Remembered at the close tag so the next open tag can record the nesting level the
        /// embedded block continues at.
        /// </summary>
        private int _contextLevelOnCloseTag = 0;
        readonly IFormatSettings _settings;

        public IndentOffsetComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws) :
            base(composer, context, settings, ws)
        {
            _settings = settings;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            if (token == Tokens.T_CLOSE_TAG)
            {
                _contextLevelOnCloseTag = Context.ContextLevel();
            }
            else if (token.IsOpenTag())
            {
                // Offset stays null until the first line break inside the block, because only then
                // is the column of the block's first code line known.
                _openTagsOffsets.Push(new OpenTagInfo() { ContextLevel = _contextLevelOnCloseTag, Offset = null, OpenTagColumn = this.Column });
            }

            // Called on every token so entries whose context has already been left are popped
            // before any indent is computed.
            TryGetCurrentOpenTagInfo(out var currentOpenTagInfo);

            // If the text before the formatting token is not the same as the text after,
            // print indent to make sure that the first line has the correct indent
            if (_lookbackToken1 == default(Tokens))
            {
                // At the very start of output an empty text still gets the indent, but a non-empty
                // whitespace token does not get a second one.
                if (!token.IsWhitespace() || text == string.Empty)
                {
                    PrintIndent(currentOpenTagInfo);
                }
            }

            // Calculate offset if text before line was end line and text after is not end line and current open tag info is known
            if (_lookbackToken1.IsEndLine(_lookbackText1) && token != default(Tokens) && _lookbackToken1 != default(Tokens) && currentOpenTagInfo != null)
            {
                // The offset has not been calculated for this context, yet. Calculate it now.
                if (currentOpenTagInfo.Offset == null)
                {
                    int columnOfNextToken = this.Column;

                    // Reduce the current column if current context is deeper than context of open tag so that scope closing lines are not indented unnecassarily
                    if (Context.ContextLevel() > currentOpenTagInfo.ContextLevel)
                    {
                        // A deeper context means the first line sits one level inside a scope;
                        // removing that level keeps the matching closing line level with the tag.
                        // With a level of 4 columns, a tag at column 8 and a first line at 16 give
                        // an offset of 4, not 8.
                        columnOfNextToken -= _settings.ColumnFromLevel(1);
                    }

                    // The offset is fixed once per block and reused for every later line of it, so
                    // lines written after the first one keep the same base.
                    currentOpenTagInfo.Offset = Math.Abs(currentOpenTagInfo.OpenTagColumn - columnOfNextToken);
                }

                // If this is just a whitespace token, add the indendation to it
                if (token.IsWhitespace())
                {
                    var indentInfo = GetIndentationString(currentOpenTagInfo);
                    // Prepending to the existing whitespace avoids emitting a second whitespace
                    // token on the same line.
                    text = indentInfo + text;
                }
                else
                {
                    // Since the current token is not whitespace, generate a new whitespace token to indent the text
                    // Assure the position of the current text is not forgotten
                    PrintIndent(currentOpenTagInfo);
                }
            }

            base.ConsumeToken(token, text, position);
        }

        /// <summary>
        /// Prints the indent based on the <paramref name="currentOpenTagInfo"/> to add a correct indentation.
        /// </summary>
        /// <param name="currentOpenTagInfo">The current open tag info.</param>
        private void PrintIndent(OpenTagInfo currentOpenTagInfo)
        {
            var indentString = GetIndentationString(currentOpenTagInfo);
            if (indentString.Length > 0)
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, indentString, Span.Invalid);
            }
        }

        /// <summary>
        /// Trys to get the current <see cref="OpenTagInfo"/>. Close tags will always be removed.
        /// </summary>
        /// <param name="openTagInfo">The open tag info.</param>
        /// <returns>True if successful, false if no <see cref="OpenTagInfo"/> is on the stack.</returns>
        private bool TryGetCurrentOpenTagInfo(out OpenTagInfo? openTagInfo)
        {
            while (_openTagsOffsets.Count > 0)
            {
                var currentCommentInfo = _openTagsOffsets.Peek();

                // If the current context level is greater or equal than the context level when the open tag was pushed, return current context
                if (Context.ContextLevel() >= currentCommentInfo.ContextLevel)
                {
                    openTagInfo = currentCommentInfo;
                    return true;
                }

                // If the current comment info is out of context, remove it
                _ = _openTagsOffsets.Pop();
            }

            openTagInfo = null;
            return false;
        }

        private string GetIndentationString(OpenTagInfo? openTagInfo)
        {
            // With no entry or no offset yet, this asks for zero extra indentation.
            return WS.GetIndentationString(0, openTagInfo?.Offset ?? 0);
        }

        private class OpenTagInfo
        {
            public int ContextLevel { get; set; }


            public int? Offset { get; set; }


            public int OpenTagColumn { get; set; }
        }
    }
}
