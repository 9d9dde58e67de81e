/*
 * Computes the indentation the editor applies to a new or re-indented PHP line.
 * GetDesiredIndentation routes each request: a projection buffer line is mapped down to the PHP
 * buffer, and the indent style option then chooses no indentation, copying the previous non-blank
 * line, or smart indentation. Smart indentation builds a Context at the end of the previous line
 * by walking the token buffer backward through GetIndentContext, GetCodeIndent and SkipBraceExpr.
 * GetLineIndentation then turns that context into a column, measured in the view's top buffer with
 * each tab counted as the full tab size. IndentationString converts a column count back to tab and
 * space text and caches the strings in a static dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;

using Microsoft.VisualStudio.Text;

using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor.Braces;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Editor
{
    internal sealed class SmartIndent : ISmartIndent
    {
        private readonly ITextView _view;
        /// <summary>
        /// Supplies the indent style setting, which IndentingStyle reads again on every request.
        /// </summary>
        private readonly IOptionsService _options;

        private vsIndentStyle IndentingStyle => _options.IndentStyle;

        /// <summary>
        /// Indent and tab sizes are read from the view's options at each use rather than stored.
        /// </summary>
        private int IndentSize => _view.Options.GetOptionValue(DefaultOptions.IndentSizeOptionId);

        private int TabSize => _view.Options.GetOptionValue(DefaultOptions.TabSizeOptionId);

        /// <summary>
        /// Walks backward from index while the predicate holds and returns the first index that
        /// fails it. Returns -1 when every token down to the start matched; an index already below
        /// 0 is returned as is.
        /// </summary>
        private static int SkipTokens(TokensBuffer tokens, int index, Predicate<TokenInfo> predicate)
        {
            while (index >= 0 && predicate(tokens[index]))
            {
                index--;
            }
            return index;
        }

        /// <summary>
        /// Skips whitespace and line comments backward; block comments are not skipped here.
        /// </summary>
        private static int SkipIgnored(TokensBuffer tokens, int index)
        {
            return SkipTokens(tokens, index, t => t.Category == TokenCategory.WhiteSpace || t.Category == TokenCategory.LineComment);
        }

        /// <summary>
        /// When the token at index is a closing bracket, walks backward counting nesting and
        /// returns the index of the opener that brings the level back to zero; any other token
        /// returns index unchanged. Only directions are compared, not bracket kinds. Example: for
        /// f(a[1]) starting at ')', ']' raises the level to 2, '[' lowers it to 1 and '(' to 0, so
        /// the '(' index is returned. With no opener the loop stops at index 0.
        /// </summary>
        public static int SkipBraceExpr(TokensBuffer tokens, int index)
        {
            var info = BraceMatchHelper.GetBraceInfo(tokens[index]);
            if (info != null && info.Direction < 0)
            {
                int level = 1;
                while (index > 0)
                {
                    var prevInfo = BraceMatchHelper.GetBraceInfo(tokens[--index]);
                    if (prevInfo != null)
                    {
                        if (prevInfo.Direction > 0)
                        {
                            if (--level == 0)
                                return index;
                        }
                        else
                        {
                            ++level;
                        }
                    }
                }
            }
            return index;
        }

        private int LeadingSpaceSize(string str)
        {
            return LeadingSpaceSize(_view.Options, str);
        }

        /// <summary>
        /// Measures the width of a line's leading whitespace, counting each tab as a full tab size
        /// rather than advancing to the next tab stop. Example: with tab size 4, "\t  x" gives 4 +
        /// 1 + 1 = 6. Returns -1 for null, empty or all-whitespace text, which callers use to pass
        /// over blank lines.
        /// </summary>
        public static int LeadingSpaceSize(IEditorOptions options, string str)
        {
            if (str != null)
            {
                int size = 0;
                foreach (var c in str)
                {
                    if (!char.IsWhiteSpace(c))
                        return size;
                    size += c == '\t' ? options.GetOptionValue(DefaultOptions.TabSizeOptionId) : 1;
                }
            }
            return -1;
        }

        private int PositionColumn(SnapshotPoint p)
        {
            return PositionColumn(_view.Options, p);
        }

        /// <summary>
        /// Returns the visual column of a point by summing the widths of the characters before it
        /// on its line, with a tab counting as the full tab size; with tab size 4, a point after
        /// "\tab" is at column 6.
        /// </summary>
        internal static int PositionColumn(IEditorOptions options, SnapshotPoint p)
        {
            var containingLine = p.GetContainingLine();
            var length = p.Position - containingLine.Start.Position;

            var pre = p.Snapshot.GetText(containingLine.Start, length);
            var column = 0;
            foreach (var ch in pre)
            {
                column += ch == '\t' ? options.GetOptionValue(DefaultOptions.TabSizeOptionId) : 1;
            }
            return column;
        }
        
        private SnapshotPoint? MapToViewBuffer(ITextSnapshot snapshot, int position)
        {
            return MapToViewBuffer(new SnapshotPoint(snapshot, position));
        }

        /// <summary>
        /// Maps a point up to the view's top text buffer so that line numbers and text are measured
        /// where the user sees them, as when PHP sits in a projection buffer; returns null when the
        /// point has no image there. Predecessor affinity keeps a point on a boundary attached to
        /// the text before it.
        /// </summary>
        private SnapshotPoint? MapToViewBuffer(SnapshotPoint pt)
        {
            return _view.BufferGraph.MapUpToBuffer(pt, PointTrackingMode.Positive, PositionAffinity.Predecessor, _view.TextBuffer);
        }

        /// <summary>
        /// Builds indentation text from the view's settings: tabs are used unless the option to
        /// convert tabs to spaces is on.
        /// </summary>
        public static string IndentationString(IEditorOptions options, int spaces)
        {
            return IndentationString(!options.GetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId),
                options.GetOptionValue(DefaultOptions.TabSizeOptionId), spaces);
        }

        /// <summary>
        /// Returns text that spans the given number of columns. With tabs allowed, the count splits
        /// into whole tabs plus leftover spaces; for example, 10 columns at tab size 4 give two
        /// tabs and two spaces. Otherwise the text is all spaces. Common widths return literals,
        /// and other widths are built once and kept in the shared cache keyed by the tab and space
        /// counts. Zero columns give an empty string.
        /// </summary>
        public static string IndentationString(bool insertTabs, int tabSize, int spaces)
        {
            if (spaces == 0)
                return string.Empty;

            IndentStringKey key = new IndentStringKey();
            if (insertTabs)
            {
                key.Tabs = spaces / tabSize;
                key.Spaces = spaces % tabSize;
                if (key.Spaces == 0)
                {
                    switch (key.Tabs)
                    {
                        case 1: return "\t";
                        case 2: return "\t\t";
                        case 3: return "\t\t\t";
                        case 4: return "\t\t\t\t";
                    }
                }
            }
            else
            {
                key.Spaces = spaces;
                switch (spaces)
                {
                    case 1: return " ";
                    case 2: return "  ";
                    case 3: return "   ";
                    case 4: return "    ";
                    case 6: return "      ";
                    case 8: return "        ";
                }
            }

            // GetOrAdd may run the factory more than once when concurrent calls use the same key,
            // but only one string is stored and every caller gets that one.
            return _indentStringCache.GetOrAdd(key, (indent) =>
            {
                var tabString = key.Tabs <= 0 ? string.Empty : new string('\t', indent.Tabs);
                var spaceString = key.Spaces <= 0 ? string.Empty
                    : key.Spaces == 1 ? " "
                    : key.Spaces == 2 ? "  "
                    : key.Spaces == 3 ? "   "
                    : new string(' ', indent.Spaces);
                return tabString + spaceString;
            });
        }

        /// <summary>
        /// Shared by every instance and thread, hence the concurrent dictionary; entries are only
        /// ever added.
        /// </summary>
        private static readonly ConcurrentDictionary<IndentStringKey, string> _indentStringCache = new ConcurrentDictionary<IndentStringKey, string>();

        /// <summary>
        /// The indent style comes from the global options service, while sizes come from the view
        /// itself.
        /// </summary>
        public SmartIndent(ITextView view)
        {
            ExceptionUtils.ThrowIfNull(view);
            _view = view;
            _options = OptionsService.GetOptions();
        }

        #region ISmartIndent Members

        /// <summary>
        /// Smart indentation for a line: the context is taken at the end of the previous line,
        /// because a line's indentation depends on what precedes it. The first line always gets
        /// column 0.
        /// </summary>
        public int GetLineIndentation(ITextSnapshotLine line, TokensBuffer tokens)
        {
            ExceptionUtils.ThrowIfNull(line);
            ExceptionUtils.ThrowIfNull(tokens);

            if (line.LineNumber <= 0)
                return 0;
            var ctx = GetIndentContext(tokens, line.Snapshot.GetLineFromLineNumber(line.LineNumber - 1).End);
            return GetLineIndentation(ctx, line, tokens);
        }

        private int GetLineIndentation(Context ctx, ITextSnapshotLine line, TokensBuffer tokens)
        {
            // Token spans are positions in the buffer's current snapshot, so points are built
            // there rather than in the snapshot of the line passed in.
            var bufferSnapshot = line.Snapshot.TextBuffer.CurrentSnapshot;
            SnapshotPoint? pt;

            switch (ctx.Type)
            {
                // A line that continues a multi-line string literal gets no indentation, so the
                // string's contents are left unchanged.
                case ContextType.StringLiteral:
                    return 0;
                // Inside a block comment, the new line lines up with the leading whitespace of the
                // line where the comment starts.
                case ContextType.BlockComment:
                    pt = MapToViewBuffer(bufferSnapshot, tokens[ctx.StartToken].Span.Start);
                    if (pt != null)
                        return LeadingSpaceSize(pt.Value.GetContainingLine().GetText());
                    break;
                case ContextType.Code:
                    pt = MapToViewBuffer(bufferSnapshot, tokens[ctx.StartToken].Span.Start);
                    if (pt != null)
                    {
                        // PreviousLine reuses the indentation of the nearest non-blank line
                        // strictly between the context's starting line and the target line,
                        // scanning upward from just above the target. If there is no such line,
                        // the code falls through to the column of the start token.
                        if ((ctx.Mode & IndentMode.PreviousLine) != 0)
                        {
                            var prevLine = pt.Value.GetContainingLine().LineNumber;
                            var nextLine = MapToViewBuffer(line.Start).Value.GetContainingLine().LineNumber - 1;
                            for (var i = nextLine; i > prevLine; i--)
                            {
                                var size = LeadingSpaceSize(pt.Value.Snapshot.GetLineFromLineNumber(i).GetText());
                                if (size >= 0)
                                    return size;
                            }
                        }
                        // Aligns with the start token's column, plus one indent step when Indent
                        // is set. Example: a block opened by an if at column 4, with indent size
                        // 4, gives column 8.
                        return PositionColumn(pt.Value) + ((ctx.Mode & IndentMode.Indent) != 0 ? IndentSize : 0);
                    }
                    break;
                // Outside PHP code, copies the leading whitespace of the nearest non-blank line
                // above, in the view buffer.
                case ContextType.Html:
                    pt = MapToViewBuffer(bufferSnapshot, line.Start);
                    if (pt != null)
                    {
                        for (var i = pt.Value.GetContainingLine().LineNumber - 1; i >= 0; --i)
                        {
                            var size = LeadingSpaceSize(pt.Value.Snapshot.GetLineFromLineNumber(i).GetText());
                            if (size >= 0)
                                return size;
                        }
                    }
                    break;
                default:
                    throw new ArgumentException();
            }
            // Reached when a point cannot be mapped to the view buffer or no non-blank line is
            // found.
            return 0;
        }

        /// <summary>
        /// What surrounds the end of the previous line: an open string, an open block comment, PHP
        /// code, or text outside PHP tags.
        /// </summary>
        internal enum ContextType
        {
            StringLiteral, BlockComment, Code, Html
        }

        /// <summary>
        /// PreviousLine asks for the indentation of the nearest non-blank line after the context's
        /// start, and Indent adds one indent step to the start token's column. GetCodeIndent sets
        /// Scope for a function expression that begins its own line.
        /// </summary>
        [Flags]
        internal enum IndentMode
        {
            None = 0,
            PreviousLine = 1,
            Indent = 2,
            Scope = 4,
        }

        /// <summary>
        /// Result of the backward token scan: the kind of context, the token-buffer index of the
        /// token the indentation is measured from, and the flags telling how to derive it. A
        /// default value has StartToken 0, which GetIndentContext treats as not yet set.
        /// </summary>
        internal struct Context
        {
            public ContextType Type;
            public int StartToken;
            public IndentMode Mode;

            public Context(ContextType type, int token, IndentMode mode)
            {
                Type = type;
                StartToken = token;
                Mode = mode;
            }
        }

        /// <summary>
        /// Cache key for IndentationString; equality compares both counts, and the hash keeps
        /// different keys apart while Spaces stays below 1024.
        /// </summary>
        private struct IndentStringKey : IEquatable<IndentStringKey>
        {
            public int Tabs { get; set; }
            public int Spaces { get; set; }

            public bool IsEmpty => Tabs == 0 && Spaces == 0;

            public bool Equals(IndentStringKey other)
            {
                return other.Tabs == Tabs && other.Spaces == Spaces;
            }

            public override int GetHashCode()
            {
                return Tabs * 1024 + Spaces;
            }

            public override bool Equals(object obj)
            {
                if (obj is IndentStringKey)
                {
                    var other = (IndentStringKey)obj;
                    return this.Equals(other);
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the context at a position, normally the end of the line above the one being
        /// indented. The last token there, ignoring trailing whitespace and line comments, decides
        /// the kind of context. No token means outside PHP. A string or block comment that the
        /// position falls inside means the line continues it, and a script tag means HTML.
        /// Otherwise GetCodeIndent runs repeatedly, each time from just before the previous start
        /// token. It keeps the statement furthest back that still starts on the last token's line,
        /// or the first statement found if that one starts on an earlier line.
        /// </summary>
        private static Context GetIndentContext(TokensBuffer tokens, int position)
        {
            int i = SkipIgnored(tokens, tokens.FindTokenAt(position));

            if (i < 0) return new Context(ContextType.Html, i, IndentMode.None);
            // The position must lie before the string token's last character, so a string that
            // closes at or just after the end of the line is not treated as continuing.
            if (tokens[i].Category == TokenCategory.String &&
                position < tokens[i].Span.End - 1 && position >= tokens[i].Span.Start)
                return new Context(ContextType.StringLiteral, i, IndentMode.None);
            // The position must lie strictly inside the comment, so a line that follows a finished
            // comment is indented as code.
            if (tokens[i].Category == TokenCategory.Comment && position < tokens[i].Span.End && position > tokens[i].Span.Start)
                return new Context(ContextType.BlockComment, i, IndentMode.None);
            if (tokens[i].Category == TokenCategory.ScriptTags)
                return new Context(ContextType.Html, i, IndentMode.None);

            var initialLine = tokens[i].Line;
            var last = new Context();
            while (i >= 0)
            {
                var ctx = GetCodeIndent(tokens, i);
                // A negative start means the scan ran off the buffer without finding PHP code. An
                // earlier result is kept if there is one; otherwise the line is treated as HTML,
                // with start token 0.
                if (ctx.StartToken < 0)
                {
                    if (last.StartToken != 0)
                        break;
                    last = new Context(ContextType.Html, 0, IndentMode.None);
                    break;
                }

                var line = tokens[ctx.StartToken].Line;
                // A StartToken of 0 serves as the marker for no result yet.
                if (last.StartToken == 0 || line == initialLine)
                    last = ctx;
                if (line < initialLine)
                    break;

                i = ctx.StartToken - 1;
            }
            return last;
        }

        /// <summary>
        /// Walks backward from index to the start of the statement or construct that governs the
        /// next line, and returns that start token with a mode. startToken trails the scan as the
        /// earliest token seen so far of the current statement. The default mode, PreviousLine with
        /// Indent, describes a continuation line of an unfinished statement. A ';', '{', '}' or an
        /// opening tag ends the scan once tokens have been collected. If such a boundary is the
        /// first token met, the mode is reset and the scan goes on to the statement before it.
        /// </summary>
        internal static Context GetCodeIndent(TokensBuffer tokens, int index)
        {
            int startToken = -1;
            var mode = IndentMode.PreviousLine | IndentMode.Indent;
            
            for (; index >= 0; index--)
            {
                var token = tokens[index];
                // Comments, strings, HTML and whitespace play no part in statement structure; the
                // closing shortcut brace token is kept even when its category would otherwise skip
                // it.
                if (token.Token != Tokens.T_CURLY_BRACE_SHORTCUTS_CLOSE &&
                    (token.Category == TokenCategory.Comment || token.Category == TokenCategory.String || token.Category == TokenCategory.Html || token.Category == TokenCategory.WhiteSpace))
                    continue;
                switch (token.Token)
                {
                    case Tokens.T_INLINE_HTML:
                    case Tokens.T_COMMENT:
                    case Tokens.T_DOC_COMMENT:
                    case Tokens.T_WHITESPACE:
                        continue;
                    case Tokens.T_OPEN_TAG:
                    case Tokens.T_OPEN_TAG_WITH_ECHO:
                    case Tokens.T_CLOSE_TAG:
                        // An open tag with nothing after it yields a context at the tag with no
                        // extra indent. A close tag with nothing after it is passed over, so the
                        // scan continues into earlier PHP.
                        if (startToken >= 0)
                            return new Context(ContextType.Code, startToken, mode);
                        if (token.Token == Tokens.T_OPEN_TAG || token.Token == Tokens.T_OPEN_TAG_WITH_ECHO)
                            return new Context(ContextType.Code, index, IndentMode.None);
                        continue;
                    // Bracketed groups are jumped over as a whole, so their inner tokens cannot
                    // end the statement. When the opener is an attribute token, the next line
                    // takes the attribute's column without indent.
                    case Tokens.T_RPAREN:
                    case Tokens.T_RBRACKET:
                        index = SkipBraceExpr(tokens, index);
                        if (tokens[index].Token == Tokens.T_ATTRIBUTE)
                            mode = IndentMode.None;
                        break;
                    case Tokens.T_SEMI:
                    case Tokens.T_LBRACE:
                    case Tokens.T_RBRACE:
                        // Tokens were already collected after this boundary, so the statement
                        // starts at startToken, except where the braces belong to a construct
                        // inside a larger statement.
                        if (startToken >= 0)
                        {
                            // After a '}', a 'do' before its block moves the start to 'do'. A
                            // parenthesised list, optionally with a 'use' list, preceded by
                            // 'function' or 'class' marks a closure or anonymous class. In that
                            // case the scan continues past it into the enclosing expression.
                            if (token.Token == Tokens.T_RBRACE)
                            {
                                int i = SkipIgnored(tokens, SkipBraceExpr(tokens, index) - 1);
                                if (tokens[i].Token == Tokens.T_DO)
                                {
                                    startToken = index = i;
                                }
                                if (tokens[i].Token == Tokens.T_RPAREN)
                                {
                                    i = SkipIgnored(tokens, SkipBraceExpr(tokens, i) - 1);
                                    if (tokens[i].Token == Tokens.T_USE)
                                        i = SkipIgnored(tokens, SkipBraceExpr(tokens, i) - 1);
                                    if (tokens[i].Token == Tokens.T_FUNCTION || tokens[i].Token == Tokens.T_CLASS)
                                    {
                                        startToken = index = i;
                                        break;
                                    }
                                }
                            }
                            // If the token two steps before '{' is 'class', with a bracket group
                            // counting as one step (as in class Foo { or new class($a) {), the
                            // scan continues before 'class'.
                            if (token.Token == Tokens.T_LBRACE)
                            {
                                int i = SkipIgnored(tokens, SkipBraceExpr(tokens, SkipIgnored(tokens, index - 1)) - 1);
                                if (tokens[i].Token == Tokens.T_CLASS)
                                {
                                    startToken = index = i;
                                    break;
                                }
                            }
                            return new Context(ContextType.Code, startToken, mode);
                        }
                        // The boundary is the first token met, so the line follows a finished
                        // statement or block. For '}' the scan jumps to the matching '{' so that
                        // the statement owning the block is found. Example: after 'if ($a) {' the
                        // result is the 'if' with Indent, and after its closing '}' it is the 'if'
                        // with no indent.
                        mode = IndentMode.None;
                        if (token.Token == Tokens.T_LBRACE)
                            mode |= IndentMode.Indent;
                        index = SkipBraceExpr(tokens, index);
                        break;
                    // Looks back before 'function': a 'static' is folded into the start. A
                    // boundary, visibility modifier, 'use', 'abstract' or open tag means a
                    // declaration, and the scan carries on. Any other token means a function
                    // expression: if the enclosing statement starts on the same line as
                    // 'function', that statement is returned. Otherwise the function itself is
                    // returned, with Indent and Scope.
                    case Tokens.T_FUNCTION:
                        for (int i = index - 1; i >= 0; i--)
                        {
                            var ti = tokens[i];
                            if (ti.IsWhitespace || ti.IsComment)
                                continue;
                            switch (ti.Token)
                            {
                                case Tokens.T_SEMI:
                                case Tokens.T_LBRACE:
                                case Tokens.T_RBRACE:
                                case Tokens.T_PUBLIC:
                                case Tokens.T_PROTECTED:
                                case Tokens.T_PRIVATE:
                                case Tokens.T_USE:
                                case Tokens.T_ABSTRACT:
                                case Tokens.T_OPEN_TAG:
                                    i = -1;
                                    break;
                                case Tokens.T_STATIC:
                                    index = i;
                                    break;
                                default:
                                    var prev = GetCodeIndent(tokens, index - 1);
                                    if (prev.StartToken > 0 && tokens[prev.StartToken].Line == token.Line)
                                        return prev;
                                    return new Context(ContextType.Code, index, IndentMode.Indent | IndentMode.Scope);
                            }
                        }
                        break;
                    // These keywords take the start of the statement before them, normally the
                    // matching if or try, keeping Indent but dropping PreviousLine.
                    case Tokens.T_ELSEIF:
                    case Tokens.T_ELSE:
                    case Tokens.T_CATCH:
                    case Tokens.T_FINALLY:
                        return new Context(ContextType.Code, GetCodeIndent(tokens, index - 1).StartToken, mode & ~IndentMode.PreviousLine);
                    case Tokens.T_IF:
                        // 'else if' written as two words on one line is handled like elseif.
                        var previous = SkipTokens(tokens, index - 1, (t) => { return t.IsWhitespace || t.IsComment; });
                        if (previous >= 0 && tokens[previous].Token == Tokens.T_ELSE && token.Line == tokens[previous].Line)
                        {
                            return new Context(ContextType.Code, GetCodeIndent(tokens, previous - 1).StartToken, mode & ~IndentMode.PreviousLine);
                        }
                        return new Context(ContextType.Code, index, mode);

                    // A colon after a control keyword or case label (bracket groups are skipped)
                    // opens an alternative-syntax block or case body. The mode becomes Indent and
                    // the scan continues to that keyword, or returns at once if tokens after the
                    // colon were already collected. If a ':', ';', '?' or '{' comes first, the
                    // colon is treated as an ordinary token, as in a ternary.
                    case Tokens.T_COLON:
                        bool found = false;
                        for (int i = index - 1; i >= 0 && !found; i--)
                        {
                            var token_i = tokens[i];
                            if (token_i.IsWhitespace || token_i.IsComment)
                                continue;

                            switch (token_i.Token)
                            {
                                case Tokens.T_RPAREN:
                                case Tokens.T_RBRACKET:
                                case Tokens.T_RBRACE:
                                    i = SkipBraceExpr(tokens, i);
                                    break;
                                case Tokens.T_ELSEIF:
                                case Tokens.T_ELSE:
                                case Tokens.T_IF:
                                case Tokens.T_FOR:
                                case Tokens.T_WHILE:
                                case Tokens.T_FOREACH:
                                case Tokens.T_SWITCH:
                                case Tokens.T_CASE:
                                case Tokens.T_DEFAULT:
                                    if (startToken >= 0)
                                        return new Context(ContextType.Code, startToken, mode);
                                    mode = IndentMode.Indent;
                                    found = true;
                                    break;
                                case Tokens.T_COLON:
                                case Tokens.T_SEMI:
                                case Tokens.T_QUESTION:
                                case Tokens.T_LBRACE:
                                    found = true;
                                    break;
                            }
                        }
                        break;
                }
                // Every token that does not end the scan becomes the earliest known token of the
                // statement.
                startToken = index;
            }
            // Reaching the buffer start returns the last collected token, or -1 when none was
            // collected.
            return new Context(ContextType.Code, startToken, mode);
        }

        /// <summary>
        /// Finds the column for a case or default label by walking back from token i. It remembers
        /// the nearest label not inside a closed switch. Once a token on an earlier line than that
        /// label is reached, the label's column is returned, so sibling labels line up. If a switch
        /// that counts is reached first, its column plus one indent step is returned. Returns -1
        /// when neither is found.
        /// </summary>
        internal static int FindCaseTokenIndentation(IEditorOptions options, ITextSnapshot snapshot, TokensBuffer tokens, int i)
        {
            TokenInfo? lastToken = null;
            int caseCount = 0;
            for (; i >= 0; i--)
            {
                var info = tokens[i];
                if (info.IsComment || info.IsWhitespace)
                    continue;

                if (lastToken != null && snapshot.GetLineNumberFromPosition(info.Span.Start) < snapshot.GetLineNumberFromPosition(lastToken.Value.Span.Start))
                {
                    return PositionColumn(options, new SnapshotPoint(snapshot, lastToken.Value.Span.Start));
                }

                switch (info.Token)
                {
                    case Tokens.T_RPAREN:
                    case Tokens.T_RBRACKET:
                        i = SkipBraceExpr(tokens, i);
                        break;
                    // For '}', the tokens before it are scanned back, skipping bracket groups, up
                    // to the first ';', '}', 'case' or 'switch'. Only a 'switch' adds one to the
                    // switches to pass over.
                    case Tokens.T_RBRACE:
                        bool stop = false;
                        for (int j = i - 1; !stop && j >= 0; j--)
                        {
                            switch (tokens[j].Token)
                            {
                                case Tokens.T_SWITCH:
                                    caseCount++;
                                    stop = true;
                                    break;
                                case Tokens.T_SEMI:
                                case Tokens.T_RBRACE:
                                case Tokens.T_CASE:
                                    stop = true;
                                    break;
                                case Tokens.T_RPAREN:
                                case Tokens.T_RBRACKET:
                                    j = SkipBraceExpr(tokens, j);
                                    break;
                            }
                        }
                        break;
                    case Tokens.T_ENDSWITCH:
                        caseCount++;
                        break;
                    case Tokens.T_CASE:
                    case Tokens.T_DEFAULT:
                        if (caseCount <= 0)
                            lastToken = info;
                        break;
                    case Tokens.T_SWITCH:
                        // Post-decrement: this switch counts only when no closed switch is still
                        // pending; otherwise one pending switch is used up.
                        if (caseCount-- <= 0)
                            return PositionColumn(options, new SnapshotPoint(snapshot, info.Span.Start)) + options.GetOptionValue(DefaultOptions.IndentSizeOptionId);
                        break;
                }
            }
            return -1;
        }
        #endregion

        /// <summary>
        /// Acts only on an empty line: copies the leading whitespace of the nearest non-blank line
        /// above, measured in the view buffer. Returns null for non-empty lines, unmapped points
        /// and lines with nothing non-blank above.
        /// </summary>
        private int? GetBlockIndentation(ITextSnapshotLine line)
        {
            if (line.Length == 0)
            {
                var pt = MapToViewBuffer(line.Start);
                if (pt != null)
                {
                    line = pt.Value.GetContainingLine();
                    while (line.LineNumber != 0)
                    {
                        line = line.Snapshot.GetLineFromLineNumber(line.LineNumber - 1);
                        var size = LeadingSpaceSize(line.GetText());
                        if (size >= 0)
                            return size;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Entry point for the editor; null means this indenter offers no indentation for the line.
        /// </summary>
        public int? GetDesiredIndentation(ITextSnapshotLine line)
        {
            if (line == null || line.Snapshot == null)
            {
                ExceptionUtils.LogEntry(true, "GetDesiredIndentation(line == null)");
                return null;
            }

            // Only buffers of the PHP content type are indented directly. A projection buffer line
            // is mapped down to the first PHP buffer beneath it and handled there, and other
            // content gets null.
            if (!line.Snapshot.ContentType.IsOfType("Phalanger"))
            {
                if (line.Snapshot.ContentType.IsOfType("projection"))
                {
                    var pt = _view.BufferGraph.MapDownToFirstMatch(line.Start, PointTrackingMode.Positive, ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
                    if (pt != null)
                    {
                        if (pt.Value.Snapshot.ContentType.IsOfType("Phalanger"))
                            return GetDesiredIndentation(pt.Value.GetContainingLine());
                    }
                }
                return null;
            }

            var indentStyle = this.IndentingStyle;
            if (indentStyle == vsIndentStyle.vsIndentStyleNone)
                return null;

            // Smart indentation needs both the Smart style and the licensed feature; the Block
            // style or an unlicensed Smart style falls back to copying the previous line's
            // indentation. 0 is passed as the fallback value of each guarded call.
            if (indentStyle == vsIndentStyle.vsIndentStyleSmart && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.SmartIndent, quiet: true))
            {
                TrackHelpers.TrackFeature(KnownPhpFeatures.SmartIndent);
                return GuardedOperations.Call(this, () =>
                    GetLineIndentation(line, Classify.TokensProvider.GetTokens(line.Snapshot.TextBuffer)),
                    0);
            }

            return GuardedOperations.Call(this, () => GetBlockIndentation(line), 0);
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }

    /// <summary>
    /// Creates a new SmartIndent for the given view on each call.
    /// </summary>
    public static class SmartIndentProvider
    {
        public static ISmartIndent CreateSmartIndent(ITextView textView)
        {
            return new SmartIndent(textView);
        }
    }
}
