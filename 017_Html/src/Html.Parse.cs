/*
 * Formats an HtmlAgilityPack node tree into indented text. NodeDispatcher walks the document's
 * children in order and sends each element, artifact, comment or text node to its formatter, and
 * every formatter shares one IndentedWriter and one options object. IndentedWriter collects output
 * in a StringBuilder and tracks the column and the line count. It writes indentation only when a
 * line is started, and it takes that indentation from IndentProvider, whose depth changes only
 * through IncreaseIndent and DecreaseIndent. LineBreakRules turns LineBreaks option values into
 * break counts, and the whitespace helpers count newline sequences, treating CRLF as a single
 * break.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using HtmlAgilityPack;
using Renvilia.VisualStudio.Html.Formatting;

internal sealed class ArtifactFormatter
{
}

/// <summary>
/// Holds the same writer and options instances that its creating ElementFormatter received.
/// </summary>
internal sealed class FormatContext
{
    private IHtmlFormattingOptions options;
    private IndentedWriter writer;

    public FormatContext(IndentedWriter writer, IHtmlFormattingOptions options)
    {
        this.options = options;
        this.writer = writer;
    }
}

/// <summary>
/// Built by NodeDispatcher with a reference back to that dispatcher, and shares the dispatcher's
/// writer and options, also through its own FormatContext.
/// </summary>
internal sealed class ElementFormatter
{
    private NodeDispatcher dispatcher;
    private IndentedWriter writer;
    private IHtmlFormattingOptions options;
    private FormatContext context;
    private int level;

    public ElementFormatter(NodeDispatcher dispatcher, IndentedWriter writer, IHtmlFormattingOptions options)
    {
        this.writer = writer;
        this.options = options;
        this.dispatcher = dispatcher;
        context = new FormatContext(writer, options);
    }
}

/// <summary>
/// Append-only output buffer. column counts the characters appended since the last break written by
/// AppendNewLine, and only AppendNewLine, TryStartLine and TrimTrailingSpaces change it other than
/// by appending. lineCount counts only the breaks made through AppendNewLine.
/// </summary>
internal sealed class IndentedWriter
{
    private StringBuilder builder;
    private IndentProvider indentProvider;
    private int lineCount;
    private int column;
    /// <summary>
    /// Set to the provider's configured indent size when a line is started, raised by one for each
    /// extra indent unit, and cleared when a whitespace-only line is discarded.
    /// </summary>
    private int indentLevel;
    private string newLine;

    public IndentedWriter(IndentProvider indentProvider, string newLine)
    {
        this.newLine = newLine;
        this.indentProvider = indentProvider;
        builder = new StringBuilder();
    }

    public string GetText()
    {
        return builder.ToString();
    }

    public bool IsAtLineStart()
    {
        return column == 0;
    }

    /// <summary>
    /// Returns '\0' for an empty buffer; that character is not whitespace, so TryStartLine can test
    /// it without checking the length first.
    /// </summary>
    public char LastChar()
    {
        if (builder.Length <= 0)
        {
            return '\0';
        }
        return builder[builder.Length - 1];
    }

    public int GetIndentLevel()
    {
        return indentLevel;
    }

    public int GetLineCount()
    {
        return lineCount;
    }

    public int GetColumnCount()
    {
        return column;
    }

    /// <summary>
    /// Replays the leading newlines of text as forced breaks, but only when the output does not
    /// already end in a newline followed by optional whitespace. For example, "\r\n\n  x" counts as
    /// two breaks, because the CRLF is counted once.
    /// </summary>
    internal void WriteLineBreaksFromText(string text)
    {
        if (!EndsWithBlankLine())
        {
            int count = WhitespaceUtil.CountLeadingNewlines(text, 0);
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    WriteBreak();
                }
            }
        }
    }

    /// <summary>
    /// Adds breaks until the output ends with count newlines and never removes extra ones. For
    /// example, output ending in "x\r\n" with count 2 gives existing 1 and missing 1, so one break
    /// is added. An empty buffer is left untouched, so output never begins with blank lines.
    /// </summary>
    public void WriteLineBreaksTo(int count)
    {
        if (builder.Length == 0)
        {
            return;
        }
        int existing = WhitespaceUtil.CountTrailingNewlines(builder, builder.Length);
        int missing = count - existing;
        if (missing > 0)
        {
            for (int i = 0; i < missing; i++)
            {
                WriteBreak();
            }
        }
    }

    /// <summary>
    /// Without force, a newline is appended only when the column is nonzero, so WriteLine never
    /// creates an empty line while WriteBreak always adds one. Trimming happens first so that
    /// trailing spaces are not left before the break.
    /// </summary>
    private void AppendNewLine(bool trimTrailing, bool force)
    {
        if (trimTrailing)
        {
            TrimTrailingSpaces();
        }
        if (!IsAtLineStart() || force)
        {
            builder.Append(newLine);
            lineCount++;
            column = 0;
        }
    }

    /// <summary>
    /// If everything after the last newline is whitespace, that whitespace is removed so that
    /// indentation is rewritten rather than stacked. For example, "a\n    " stops at the '\n' at
    /// index 1, drops the four spaces, and then writes the indent for the current depth. The method
    /// returns false when real content already sits on the line.
    /// </summary>
    public bool TryStartLine()
    {
        if (char.IsWhiteSpace(LastChar()))
        {
            bool onlyWhitespace = true;
            int index = builder.Length - 1;
            for (; index >= 0; index--)
            {
                char c = builder[index];
                if (c.IsNewlineChar())
                {
                    break;
                }
                if (!char.IsWhiteSpace(c))
                {
                    onlyWhitespace = false;
                    break;
                }
            }
            if (onlyWhitespace)
            {
                builder.Remove(index + 1, builder.Length - index - 1);
                column = 0;
                indentLevel = 0;
            }
        }
        if (IsAtLineStart())
        {
            WriteRaw(indentProvider.GetIndentString());
            indentLevel = indentProvider.GetIndentSize();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Acts only at the start of a line. extraIndent adds one more indent unit beyond the
    /// provider's current depth without changing that depth.
    /// </summary>
    public bool TryWriteIndent(bool extraIndent)
    {
        if (IsAtLineStart())
        {
            TryStartLine();
            if (extraIndent)
            {
                indentLevel++;
                WriteRaw(indentProvider.GetIndentUnit());
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only leading whitespace is dropped; trailing whitespace is written as it is.
    /// </summary>
    internal void WriteTrimmedText(string text)
    {
        text = text.TrimStart();
        WriteRaw(text);
    }

    /// <summary>
    /// Advances column by the whole length and does not look for newlines in the text; WriteText is
    /// the variant that turns newlines into tracked breaks.
    /// </summary>
    internal void WriteRaw(string text)
    {
        builder.Append(text);
        column += text.Length;
    }

    internal void WriteChar(char c)
    {
        builder.Append(c);
        column++;
    }

    internal void WriteSpace()
    {
        WriteChar(' ');
    }

    internal void WriteLine()
    {
        AppendNewLine(true, false);
    }

    internal void WriteBreak()
    {
        AppendNewLine(true, true);
    }

    /// <summary>
    /// Removes only spaces, tabs and U+200B, so a newline stops the scan and earlier lines are
    /// never touched. column is reduced by the number of characters removed.
    /// </summary>
    private void TrimTrailingSpaces()
    {
        int index = builder.Length - 1;
        for (; index >= 0; index--)
        {
            char c = builder[index];
            if (c != ' ' && c != '\t' && c != '\u200B')
            {
                break;
            }
        }
        int removed = builder.Length - index - 1;
        builder.Remove(index + 1, removed);
        column -= removed;
    }

    /// <summary>
    /// Changes only the provider's depth; the new indent appears at the next TryStartLine, not on
    /// the current line.
    /// </summary>
    internal void IncreaseIndent()
    {
        indentProvider.IncreaseDepth();
    }

    internal void DecreaseIndent()
    {
        indentProvider.DecreaseDepth();
    }

    /// <summary>
    /// Scans backward through trailing whitespace and returns true at the first newline it meets.
    /// It returns false at the first non-whitespace character or on an empty buffer, so "a\n  "
    /// gives true and "a  " gives false.
    /// </summary>
    public bool EndsWithBlankLine()
    {
        for (int i = builder.Length - 1; i >= 0; i--)
        {
            char c = builder[i];
            if (!char.IsWhiteSpace(c))
            {
                break;
            }
            if (c.IsNewlineChar())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each newline sequence (CRLF counted once, LF, CR, U+2028, U+2029) becomes a forced break
    /// using the writer's own newLine string, which normalises line endings and trims trailing
    /// spaces from each line. Every other character is copied one at a time.
    /// </summary>
    public void WriteText(string text)
    {
        int index = 0;
        while (index < text.Length)
        {
            char c = text[index];
            int newlineLength = text.NewlineLengthAt(index);
            if (newlineLength > 0)
            {
                AppendNewLine(true, true);
                index += newlineLength;
            }
            else
            {
                WriteChar(c);
                index++;
            }
        }
    }
}

/// <summary>
/// indentCache[i] holds the indent string for depth i. It starts as just the empty string for depth
/// 0 and grows on demand.
/// </summary>
internal sealed class IndentProvider
{
    private int depth;
    private List<string> indentCache;
    private IndentType indentType;
    private int indentSize;
    private int tabSize;
    private string indentUnit;

    public IndentProvider(IndentType indentType, int indentSize, int tabSize)
    {
        SetIndentType(indentType);
        SetIndentSize(indentSize);
        SetTabSize(tabSize);
        // Must run after SetIndentType and SetTabSize, because GetIndentFor reads both of them.
        SetIndentUnit(GetIndentFor(indentSize));
        indentCache = new List<string>();
        indentCache.Add(string.Empty);
    }

    public IndentType GetIndentType()
    {
        return indentType;
    }

    private void SetIndentType(IndentType value)
    {
        indentType = value;
    }

    public int GetIndentSize()
    {
        return indentSize;
    }

    private void SetIndentSize(int value)
    {
        indentSize = value;
    }

    public int GetTabSize()
    {
        return tabSize;
    }

    private void SetTabSize(int value)
    {
        tabSize = value;
    }

    public string GetIndentUnit()
    {
        return indentUnit;
    }

    private void SetIndentUnit(string value)
    {
        indentUnit = value;
    }

    /// <summary>
    /// Grows the cache by appending one unit to the deepest cached string per level. For example,
    /// with only "" cached and depth 3, the entries "u", "uu" and "uuu" are added at indices 1 to
    /// 3, and later calls at or below that depth do no building.
    /// </summary>
    public string GetIndentString()
    {
        if (depth == 0)
        {
            return string.Empty;
        }
        if (depth >= indentCache.Count)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(indentCache[indentCache.Count - 1]);
            for (int i = indentCache.Count; i <= depth; i++)
            {
                builder.Append(GetIndentUnit());
                indentCache.Add(builder.ToString());
            }
        }
        return indentCache[depth];
    }

    public void IncreaseDepth()
    {
        depth++;
    }

    /// <summary>
    /// Clamped at zero, so an extra decrease has no effect.
    /// </summary>
    public void DecreaseDepth()
    {
        if (depth > 0)
        {
            depth--;
        }
    }

    public string GetIndentFor(int size)
    {
        return BuildIndent(size, GetIndentType(), GetTabSize());
    }

    /// <summary>
    /// Spaces mode writes size spaces. Tab mode writes as many whole tabs as fit and spaces for the
    /// remainder, so size 6 with tabSize 4 gives one tab and two spaces. A negative size counts as
    /// 0, and tab mode with a tabSize of zero or less returns an empty string.
    /// </summary>
    public static string BuildIndent(int size, IndentType type, int tabSize)
    {
        StringBuilder builder = new StringBuilder();
        size = Math.Max(size, 0);
        if (type == IndentType.Spaces)
        {
            builder.Append(' ', size);
        }
        else if (tabSize > 0)
        {
            int tabs = size / tabSize;
            int spaces = size % tabSize;
            if (tabs > 0)
            {
                builder.Append('\t', tabs);
            }
            if (spaces > 0)
            {
                builder.Append(' ', spaces);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// A tab advances to the next tab stop, so column 5 with tabSize 4 gives 4 - 1 = 3; every other
    /// character counts as width 1.
    /// </summary>
    public static int MeasureCharWidth(char c, int column, int tabSize)
    {
        if (c == '\t')
        {
            return tabSize - column % tabSize;
        }
        if (c == '\r' || c == '\n')
        {
            return 1;
        }
        if (char.IsWhiteSpace(c))
        {
            return 1;
        }
        return 1;
    }
}

internal static class LineBreakRules
{
    /// <summary>
    /// False only for None, BeforeAndAfter and AfterTag; every other value, including any value not
    /// listed, counts as a block break.
    /// </summary>
    public static bool IsBlockBreak(LineBreaks lineBreaks)
    {
        switch (lineBreaks)
        {
            case LineBreaks.None:
            case LineBreaks.BeforeAndAfter:
            case LineBreaks.AfterTag:
                return false;
            default:
                return true;
        }
    }

    public static bool IsDoubleBreak(LineBreaks lineBreaks)
    {
        switch (lineBreaks)
        {
            case LineBreaks.BeforeOpeningWhithinAndAfterClosing:
            case LineBreaks.TwoBeforeOpeningWithinAndTwoAfterClosing:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Values missing from this switch throw ArgumentException instead of falling back to a count.
    /// </summary>
    public static int GetBreakCountBefore(LineBreaks lineBreaks)
    {
        switch (lineBreaks)
        {
            case LineBreaks.None:
            case LineBreaks.AfterTag:
                return 0;
            case LineBreaks.BeforeAndAfter:
            case LineBreaks.BeforeAfterOpeningAndAfterClosing:
            case LineBreaks.BeforeOpeningWhithinAndAfterClosing:
                return 1;
            case LineBreaks.TwoBeforeOpeningWithinAndTwoAfterClosing:
                return 2;
            default:
                throw new ArgumentException(ResourceStrings.DecodeString(233567617));
        }
    }

    /// <summary>
    /// Unlike the before count, AfterTag gives one break here.
    /// </summary>
    internal static int GetBreakCountAfter(LineBreaks lineBreaks)
    {
        switch (lineBreaks)
        {
            case LineBreaks.None:
                return 0;
            case LineBreaks.BeforeAndAfter:
            case LineBreaks.AfterTag:
            case LineBreaks.BeforeAfterOpeningAndAfterClosing:
            case LineBreaks.BeforeOpeningWhithinAndAfterClosing:
                return 1;
            case LineBreaks.TwoBeforeOpeningWithinAndTwoAfterClosing:
                return 2;
            default:
                throw new ArgumentException(ResourceStrings.DecodeString(233567617));
        }
    }
}

internal static class AttributeQuoter
{
    /// <summary>
    /// Keeps the attribute's quote kind: single-quoted attributes get one resource string and all
    /// others get another. The result is empty when the value itself contains that same quote
    /// character.
    /// </summary>
    public static string GetQuoteFor(HtmlAttribute attribute)
    {
        if (attribute.QuoteType == AttributeValueQuote.SingleQuote)
        {
            bool containsSingle = attribute.Value.IndexOf('\'') != -1;
            if (containsSingle)
            {
                return string.Empty;
            }
            return ResourceStrings.DecodeString(233567717);
        }
        bool containsDouble = attribute.Value.IndexOf('"') != -1;
        if (containsDouble)
        {
            return string.Empty;
        }
        return ResourceStrings.DecodeString(233567725);
    }
}

internal sealed class NodeDispatcher
{
    private ElementFormatter elementFormatter;
    private IndentedWriter writer;
    private IHtmlFormattingOptions options;

    public NodeDispatcher(IndentedWriter writer, IHtmlFormattingOptions options)
    {
        this.options = options;
        this.writer = writer;
        elementFormatter = new ElementFormatter(this, writer, options);
    }

    /// <summary>
    /// Document nodes recurse over their children in order. Node types not listed are ignored
    /// without output.
    /// </summary>
    public void Dispatch(HtmlNode node)
    {
        switch (node.NodeType)
        {
            default:
                return;
            case HtmlNodeType.Document:
                foreach (HtmlNode child in node.ChildNodes)
                {
                    Dispatch(child);
                }
                break;
            case HtmlNodeType.Element:
                elementFormatter.ce(node);
                return;
            case HtmlNodeType.Artifact:
                ArtifactFormatter.bs(writer, node as HtmlArtifactNode);
                return;
            case HtmlNodeType.Comment:
                d.bx(node as HtmlCommentNode, options, writer);
                return;
            case HtmlNodeType.Text:
                TextNodeFormatter.FormatTextNode(node as HtmlTextNode, options, writer);
                break;
        }
    }
}

internal sealed class TagPrefixes
{
    /// <summary>
    /// Both prefixes append the same node-derived suffix and differ only in the resource string
    /// placed before it.
    /// </summary>
    public static string GetOpenTagPrefix(HtmlNode node, IHtmlFormattingOptions options)
    {
        return ResourceStrings.DecodeString(233567701) + c.bw(node, options);
    }

    public static string GetCloseTagPrefix(HtmlNode node, IHtmlFormattingOptions options)
    {
        return ResourceStrings.DecodeString(233567709) + c.bw(node, options);
    }
}

internal static class TextNodeFormatter
{
    public static void FormatTextNode(HtmlTextNode node, IHtmlFormattingOptions options, IndentedWriter writer)
    {
        string text = node.Text;
        // Leading breaks are dropped only when the option is set and the second check on the node
        // also passes.
        bool trimStartLineBreaks = options.TrimStartLineBreaksOfTextInElement && g.cj(node);
        FormatText(text, writer, trimStartLineBreaks);
    }

    /// <summary>
    /// Text with non-whitespace content tops up breaks to its leading newline count (unless
    /// trimStartLineBreaks is set), starts an indented line and writes the rest with normalised
    /// newlines. For example, "\n\n  hi" ensures two breaks, indents, and then writes "hi".
    /// Whitespace-only text (leading is null) only ensures its newline count, and
    /// trimStartLineBreaks is not consulted for it.
    /// </summary>
    public static void FormatText(string text, IndentedWriter writer, bool trimStartLineBreaks)
    {
        string leading = null;
        int newlineCount = 0;
        text = text.SplitLeadingWhitespace(out leading);
        if (leading != null)
        {
            newlineCount = WhitespaceUtil.CountLeadingNewlines(leading, 0);
            if (newlineCount > 0 && !trimStartLineBreaks)
            {
                writer.WriteLineBreaksTo(newlineCount);
            }
            writer.TryStartLine();
            writer.WriteText(text);
            return;
        }
        newlineCount = WhitespaceUtil.CountLeadingNewlines(text, 0);
        if (newlineCount > 0)
        {
            writer.WriteLineBreaksTo(newlineCount);
        }
    }
}

internal static class NewlineExtensions
{
    /// <summary>
    /// Treats LF, CR, U+2028 and U+2029 as newline characters.
    /// </summary>
    public static bool IsNewlineChar(this char c)
    {
        switch (c)
        {
            case '\n':
            case '\r':
            case '\u2028':
                return true;
        }
        return c == '\u2029';
    }

    /// <summary>
    /// Returns 2 for CRLF, 1 for any other newline character and 0 otherwise; index must lie inside
    /// text.
    /// </summary>
    public static int NewlineLengthAt(this string text, int index)
    {
        char c;
        if (IsNewlineChar(c = text[index]))
        {
            if (c == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
            {
                return 2;
            }
            return 1;
        }
        return 0;
    }

    public static List<string> SplitLines(this string text)
    {
        return SplitLinesWithOptions(text, StringSplitOptions.None);
    }

    /// <summary>
    /// Splits on newline sequences, with CRLF as one separator. With None, "a\r\n\nb" gives "a", ""
    /// and "b", and a trailing newline gives a final empty entry. With RemoveEmptyEntries, empty
    /// lines are dropped, so an empty string gives no entries instead of one empty entry.
    /// </summary>
    public static List<string> SplitLinesWithOptions(this string text, StringSplitOptions options)
    {
        List<string> lines = new List<string>();
        int lineStart = 0;
        int index = 0;
        while (index < text.Length)
        {
            int newlineLength = NewlineLengthAt(text, index);
            if (newlineLength == 0)
            {
                index++;
            }
            else
            {
                if (options != StringSplitOptions.RemoveEmptyEntries || index != lineStart)
                {
                    lines.Add(text.Substring(lineStart, index - lineStart));
                }
                index += newlineLength;
                lineStart = index;
            }
        }
        if (options != StringSplitOptions.RemoveEmptyEntries || lineStart < text.Length)
        {
            lines.Add(text.Substring(lineStart));
        }
        return lines;
    }
}

internal static class WhitespaceUtil
{
    /// <summary>
    /// Walks backward from end through whitespace and counts a CRLF pair once. For example, "x\r\n
    /// \n" gives 2.
    /// </summary>
    public static int CountTrailingNewlines(StringBuilder builder, int end)
    {
        int count = 0;
        int index = end - 1;
        char c;
        while (index >= 0 && char.IsWhiteSpace(c = builder[index]))
        {
            if (c == '\n' && index > 0 && builder[index - 1] == '\r')
            {
                index -= 2;
                count++;
            }
            else
            {
                index--;
                if (c.IsNewlineChar())
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Counts newline sequences forward from start and stops at the first non-whitespace character.
    /// </summary>
    public static int CountLeadingNewlines(string text, int start)
    {
        int count = 0;
        int index = start;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
        {
            int newlineLength = text.NewlineLengthAt(index);
            if (newlineLength == 0)
            {
                index++;
            }
            else
            {
                count++;
                index += newlineLength;
            }
        }
        return count;
    }

    public static int FindFirstNonWhitespace(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (!char.IsWhiteSpace(text[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// leading stays null when text is empty or all whitespace, and text is then returned
    /// unchanged; text that starts with non-whitespace gives an empty leading. FormatText relies on
    /// this null to recognise whitespace-only text.
    /// </summary>
    public static string SplitLeadingWhitespace(this string text, out string leading)
    {
        leading = null;
        int first = FindFirstNonWhitespace(text);
        if (first != -1)
        {
            leading = text.Remove(first);
            text = text.Substring(first);
        }
        return text;
    }
}
