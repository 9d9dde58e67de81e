/*
 * Re-indents a PHP token stream on its way to the wrapped composer: whitespace holding line breaks
 * is reduced to its break characters and held, then emitted before the next token together with
 * indentation worked out from the syntax context. Inline HTML, PHP open tags and heredoc bodies
 * each get their own handling. Levels come from the context nesting depth, less one for each
 * else-if chain node in _ifs and each braced switch case. With a valid selection, levels count
 * from the depth at the first token inside it, and HTML outside the selection is left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter;
using System.Diagnostics;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Visitor;
using static PHP.VisualStudio.Language.Nodes.StringExtension;
using Renvilia.PHP.Formatter.Settings;

namespace Renvilia.PHP.Formatter
{
    internal class IndentComposer : IndentCountingComposer
    {

        /// <summary>
        /// One scanner of each kind is reused for every inline HTML chunk, and CanIndentInHTML
        /// reads their state to decide whether whitespace may be inserted.
        /// </summary>
        readonly private SimpleHtmlScaner _htmlscanner = new SimpleHtmlScaner();
        readonly private JsBacktickProcessor _jsScanner = new JsBacktickProcessor();

        private IFormatSettings _settings; // store settings because IndentCountingComposer does not.

        /// <summary>
        /// Pending line-break characters from newline whitespace tokens, with spaces and tabs
        /// stripped. Null means nothing is pending, and it is reset to null once printed.
        /// </summary>
        private string _lines;

        private readonly Span _selection;
        private readonly ISourceTokenProvider _source;
        /// <summary>
        /// Heredoc state: the width of the closing tag's leading whitespace, and the number of
        /// characters each heredoc line must shift to reach the target level.
        /// </summary>
        private int _closeTagIndent;
        private int _diffFromTargetIndentChars;

        /// <summary>
        /// Last line of the most recently re-indented inline HTML chunk. A blank value lets a
        /// following open tag count as starting its own line.
        /// </summary>
        private string _lastLineInHTML;
        /// <summary>
        /// Null until the first token inside the selection arrives. Its depth is then subtracted
        /// from later levels, so a selection is indented relative to where it starts.
        /// </summary>
        private int? _contextLevelWhenSelectionStarted = null;
        private int _contextLevelOnCloseTag = 0;

        /// <summary>
        /// IfStmt nodes found to continue an else-if chain. Each one still in scope lowers the
        /// indent level by one, so an else-if body is not nested one level deeper per link.
        /// </summary>
        private HashSet<IAstNode> _ifs = new HashSet<IAstNode>();

        public IndentComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws, Span selection, ISourceTokenProvider source)
            : base(composer, context, settings, ws)
        {
            _settings = settings;
            _selection = selection;
            _source = source;
        }

        /// <summary>
        /// Counts the scope nodes that are recorded in _ifs. For example, two chained ifs in scope
        /// give 2.
        /// </summary>
        private int CountChainedIfs()
        {
            var result = 0;
            foreach (var node in Context.Scope)
            {
                result += _ifs.Contains(node) ? 1 : 0;
            }
            return result;
        }

        /// <summary>
        /// Column 0 means nothing has been printed yet on the current output line.
        /// </summary>
        private bool IsStartLineInHTMLCode => this.Column == 0;

        /// <summary>
        /// Returns true only when the position is not on the last line and a whitespace token
        /// starting there reaches exactly to the end of that line's break. In other words, only
        /// whitespace follows on that line.
        /// </summary>
        bool IsLineBreakNext(int position)
        {
            var line = TextUtils.GetLineFromPosition(Context.LineBreaks, position);
            if (line < Context.LineBreaks.Count)
            {
                var token = _source.GetTokenAt(SpanUtils.SafeSpan(position, 1), Tokens.T_WHITESPACE);
                if (token != null)
                {
                    return position + token.Span.Length == Context.LineBreaks.EndOfLineBreak(line);
                }
            }

            return false;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            // An if that continues an else-if chain is recorded. Leaving every if clears the set
            // so stale nodes do not lower later levels.
            var ifstmt = Context.Get<IfStmt>();
            if (ifstmt.IsIfElseChain(token, !string.IsNullOrEmpty(_lines) || _startLine))
            {
                _ifs.Add(ifstmt);
            }
            else if (ifstmt == null)
            {
                _ifs.Clear();
            }

            // The depth is captured once, at the first token whose span lies inside a valid
            // selection.
            if (_contextLevelWhenSelectionStarted == null)
            {
                if (_selection.IsValid)
                {
                    if (_selection.Contains(position))
                    {
                        _contextLevelWhenSelectionStarted = Context.ContextLevel();
                    }
                }
            }
            if (token == Tokens.T_CLOSE_TAG)
            {
                _contextLevelOnCloseTag = Context.ContextLevel() - (_contextLevelWhenSelectionStarted ?? 0);
            }

            if (token.IsWhitespace())
            {
                // A whitespace run with a line break is not printed here. Only its break
                // characters are kept, and the indentation is rebuilt before the next real token.
                var lines = text.CharsCount('\n');
                if (lines > 0)
                {
                    _lines += text.Replace("\t", string.Empty).Replace(" ", string.Empty);
                }
                else
                {
                    // Same-line whitespace after a line-ending token is dropped.
                    if (_lookbackToken1.IsEndLine(_lookbackText1))
                    {
                        // Other Token Composer will take care of next line indentation
                        return;
                    }
                    base.ConsumeToken(token, text, position);
                }
                return;
            }
            else
            {
                if (_settings.GetSettingValue(KnownSettings.IndentHtmlByPhpBlocks) && token.IsOpenTag())
                {
                    // An open tag is indented only when it begins its output line, or when the
                    // HTML before it ended in a blank or whitespace-only line.
                    if (IsStartLineInHTMLCode || string.IsNullOrWhiteSpace(_lastLineInHTML))
                    {
                        var targetIndent = CountIndentLevel(token, position) - (_contextLevelWhenSelectionStarted ?? 0);
                        // An extra level is added when the tag's depth differs from the depth at
                        // the last close tag and a line break follows the tag. For example, a
                        // close-tag level of 1 and a target of 1 stays at 1, while a target of 2
                        // followed by a newline becomes 3.
                        if (_contextLevelOnCloseTag != targetIndent)
                        {
                            if (text.Contains('\r') || text.Contains('\n') || IsLineBreakNext(position.End))
                            {
                                targetIndent++;
                            }
                        }
                        var indent = WS.GetIndentationString(targetIndent);
                        if (indent.Length > 0 && CanIndentInHTML() && CanIndentHtml(position))
                        {
                            base.ConsumeToken(Tokens.T_INLINE_HTML, indent, Span.Invalid);
                        }
                        base.ConsumeToken(token, text, position);
                        return;
                    }
                }
                else if (_settings.GetSettingValue(KnownSettings.IndentHtmlByPhpBlocks) && token == Tokens.T_INLINE_HTML
                    && CanIndentHtml(position))
                {
                    // HTML lines get the pending breaks, followed by indentation at the level
                    // recorded at the last close tag.
                    var stringIndent = _lines + WS.GetIndentationString(_contextLevelOnCloseTag);
                    var indentedText = IndentHTML(text, stringIndent, this.IsStartLineInHTMLCode, out _lastLineInHTML);

                    _lines = null;
                    base.ConsumeToken(token, indentedText, position);
                    return;
                }

                if (_settings.GetSettingValue(KnownSettings.IndentHeredoc) && Context.IsInHeredoc(out var hereDocExpr))
                {
                    HandleHeredoc(token, text, position, hereDocExpr);
                    return;
                }
            }


            // Indentation at new line if not concatenating multiple lines with anything other then whitespace
            if (_lines != null || _lookbackToken1.IsEndLine(_lookbackText1))
            {
                // The pending line breaks and the computed indent are printed as one whitespace
                // token ahead of the token that starts the line.
                var pretext = _lines + GetIndentString(token, position);
                if (!string.IsNullOrEmpty(pretext))
                {
                    base.ConsumeToken(Tokens.T_WHITESPACE, pretext, Span.Invalid);
                }
                _lines = null;
            }

            base.ConsumeToken(token, text, position);
        }


        private void HandleHeredoc(Tokens token, string text, Span position, EncapsedExpression.StringEncapsedExpression hereDocExpr)
        {
            Debug.Assert(token != Tokens.T_START_HEREDOC);
            if (token == Tokens.T_END_HEREDOC)
            {
                // The closing tag's leading whitespace, measured against the indent wanted at the
                // heredoc's context level plus one, sets the shift for the body lines and the
                // closing tag. For example, a wanted indent of 8 columns with the tag indented 4
                // gives a shift of 4. If no closing token is found, the previous shift stays in
                // use.
                var closingTag = _source.GetTokenAt(hereDocExpr.Span, Tokens.T_HEREDOC_END)!;
                if (closingTag != null)
                {
                    var closingTagText = _source.GetTokenText(closingTag, string.Empty);
                    _closeTagIndent = _settings.CountLeadingWhitespaceSize(closingTagText.AsSpan());
                    // Calculate here instead of at T_CLOSE tag because we want to indent lines
                    // to the same level as the context level of the heredoc's context level.

                    // For example:
                    //     $a = <<<TEST
                    // X <- we need to substract _closeTagIndent from all heredoc lines, then add the context
                    //   You can do that, you dont have to do that, you can do whatever you want, really... This is heredoc
                    // TEST;
                    var contextLevel = CountIndentLevel(token, position) + 1/*heredoc starts one level after lead whitespace*/;
                    var indentString = WS.GetIndentationString(contextLevel);
                    _diffFromTargetIndentChars = _settings.CountLeadingWhitespaceSize(indentString.AsSpan()) - _closeTagIndent;
                }
                base.ConsumeToken(token, text, position);
            }
            else if (token == Tokens.T_ENCAPSED_AND_WHITESPACE)
            {
                // The first line is indented only when the previous text ended a line. Otherwise
                // this text continues a line already started.
                var t = IndentHeredoc(text, _diffFromTargetIndentChars, _lookbackText1.ContainsNewLine());
                _lines = null;
                base.ConsumeToken(token, t, position);
            }
            else if (token == Tokens.T_HEREDOC_END)
            {
                var indentationString = WS.GetIndentationString(0, _diffFromTargetIndentChars);
                // IndentHeredoc already appends the indent after a body ending in a newline, so
                // the indent is added here only if that text does not already end with it.
                if (_lookbackText1.EndsWith(indentationString))
                {
                    indentationString = string.Empty;
                }
                base.ConsumeToken(token, indentationString + text, position);
            }
            else
            {
                base.ConsumeToken(token, text, position);
            }
        }

        /// <summary>
        /// With no valid selection, all HTML may be indented. Otherwise only HTML whose span lies
        /// inside the selection may be.
        /// </summary>
        private bool CanIndentHtml(Span position)
        {
            if (_selection.IsValid)
            {
                return _selection.Contains(position);
            }
            return true;
        }

        private string IndentHTML(string text, string indentStr, bool indentFirstLine, out string lastline)
        {
            var stringbuilder = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();



            // Lines are rejoined with this.NewLine, so the chunk's own line endings are replaced.
            var lineenumerable = text.AsSpan().SplitLines();
            var lineenumerator = lineenumerable.GetEnumerator();

            var linecount = text.AsSpan().Count('\n');

            var nline = 0; // At which line we are
            lastline = string.Empty; // The content of the last line
            while (lineenumerator.MoveNext())
            {
                var linespan = lineenumerator.Current;
                var line = linespan.ToString();

                _htmlscanner.Initialize(line);
                if (_htmlscanner.State == SimpleHtmlScaner.HtmlState.STATE_HTML_JAVASCRIPT_CONTENT)
                {
                    _jsScanner.Initialize(line);
                }

                if (nline != 0)
                {
                    stringbuilder.Append(this.NewLine);
                }
                // The first line is indented only if it starts at column 0, because it otherwise
                // continues output already on that line. Blank lines get no indent, so no trailing
                // whitespace is added.
                if ((indentFirstLine && nline == 0) || (nline > 0))
                {
                    if (this.CanIndentInHTML() && !linespan.IsEmpty && !linespan.IsWhiteSpace() && !string.IsNullOrEmpty(indentStr))
                    {
                        stringbuilder.Append(indentStr);
                    }
                }

                // Existing leading whitespace is measured and regenerated through WS, which keeps
                // its width but writes it in the configured indent characters.
                var extraIndent = _settings.CountLeadingWhitespaceSize(linespan);
                var extraIndentStr = WS.GetIndentationString(0, extraIndent);
                var trimmedLine = linespan.TrimStart().ToString();

                // linecount is the number of '\n' characters, so this matches the final line, the
                // one after the last break.
                if (nline == linecount)
                {
                    lastline = extraIndentStr + trimmedLine;
                }

                stringbuilder.Append(extraIndentStr);
                stringbuilder.Append(trimmedLine);

                ++nline;
                // The scanners are run to the end of the line, so their state is up to date when
                // the next line is checked.
                this.AdvanceScanners();
            }

            return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(stringbuilder);
        }

        private void AdvanceScanners()
        {
            while (_htmlscanner.TokensAvailable)
            {
                _htmlscanner.GetNextToken();
            }
            while (_jsScanner.TokensAvailable)
            {
                _jsScanner.GetNextToken();
            }
        }

        private string IndentHeredoc(string text, int targetOffsetChars, bool indentFirstLine)
        {
            var result = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();

            var lineenumerable = text.AsSpan().SplitLines();
            var lineenumerator = lineenumerable.GetEnumerator();

            int nline = 0;

            var indentation = WS.GetIndentationString(0, targetOffsetChars);
            while (lineenumerator.MoveNext())
            {
                var line = lineenumerator.Current;

                if (nline == 0)
                {
                    if (indentFirstLine)
                        result.Append(indentation); // Add the indent, since the heredoc string starts
                }
                else
                {
                    // Empty lines get only a newline. The indent is skipped to avoid trailing
                    // whitespace, and the counter is not advanced.
                    if (line.IsEmpty)
                    {
                        result.Append(this.NewLine);
                        continue;
                    }
                    else
                    {
                        result.Append(this.NewLine);
                        result.Append(indentation);
                    }
                }

                result.Append(line.ToString());

                ++nline;
            }

            // When the body ends with a line break, the indent is appended here so the closing tag
            // line starts at the target column.
            if (text.Length > 0 && NewLinesUtils.IsNewLineCharacter(text[text.Length - 1]))
            {
                result.Append(indentation); // Add the indent before close tag line
            }
            return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(result);
        }

        private bool CanIndentInHTML()
        {
            // Inserting whitespace is refused inside single tags, doctype, XML, attribute lists
            // and JavaScript backtick strings, where it would change the content.
            return _htmlscanner.State != SimpleHtmlScaner.HtmlState.STATE_SINGLE_TAG_NOCONTENT &&
               _htmlscanner.State != SimpleHtmlScaner.HtmlState.STATE_DOCTYPE &&
               _htmlscanner.State != SimpleHtmlScaner.HtmlState.STATE_XML &&
               _htmlscanner.State != SimpleHtmlScaner.HtmlState.AT_ATTRIBS &&
                   !(_jsScanner.State == JsBacktickProcessor.JavascriptState.InBacktickString);
        }

        private int CountIndentLevel(Tokens token, Span position)
        {
            // The depth is reduced by one for each else-if chain node and each braced case in
            // scope. For example, a depth of 3 with one chained if and no braced cases gives 2.
            var level = Context.ContextLevel() - CountChainedIfs() - CountCasesWithBraces(); // This is for else
            var at = Context.Scope.FirstOrDefault(); // Hold element that is at current position

            if (token.IsComment())
            {
                if (this.IsIn<BlockStmt>(at, position) || this.IsIn<SwitchStmt>(at, position) || this.IsIn<TypeDecl>(at, position))
                {
                    level++;
                }
            }
            // With the IndentBraces setting on, braces are placed one level deeper than the depth
            // computed above.
            if (token.IsCurlyBrace() && _settings.GetSettingValue(KnownSettings.IndentBraces))
            {
                level++; // at least is inside { }
            }

            return level;
        }

        private int CountCasesWithBraces()
        {
            // Counts blocks that form a switch item's body, so a braced case does not add a second
            // level on top of the case itself.
            return Context.Count(scope => scope is BlockStmt stmt && stmt.ContainingElement is SwitchItem);
        }

        private string GetIndentString(Tokens token, Span position, int offsetIndentLevel = 0)
        {
            var level = CountIndentLevel(token, position);

            return WS.GetIndentationString(level + offsetIndentLevel);
        }
    }
}
