using System;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;

namespace Renvilia.PHP.LanguageServer.Text;

internal static class TextSnapExtensions
{
    /// <summary>
    /// Gets the indentation whitespace of <paramref name="line"/>
    /// </summary>
    /// <param name="buffer">The buffer.</param>
    /// <param name="line">the index</param>
    /// <param name="column">The column.</param>
    public static string GetLineIndentationString(this TokensBuffer buffer, int line, int column)
    {
        return buffer.Source.GetLineIndentationString(new Position(line, column));
    }

    /// <summary>
    /// Gets the indentation whitespace of <paramref name="line"/>.
    /// </summary>
    /// <param name="snapshot">The buffer.</param>
    /// <param name="position">Index of a line to get the indentation of.</param>
    public static string GetLineIndentationString(this ITextSnap snapshot, Position position)
    {
        // A column of 0 or less, or a negative line, has no indentation and gives an empty string.
        if (position.Character <= 0 || position.Line < 0)
            return string.Empty;

        var lineSpan = TextUtils.GetLineSpan(snapshot, position.Line);
        // Only text up to the given column is taken, cut to the line length. Tabs are kept and
        // every other character becomes a space, so "ab\tc" at column 4 gives three spaces then a
        // tab.
        var lineBuffer = snapshot.GetTextAsSpan(new Span(lineSpan.Start, Math.Min(position.Character, lineSpan.Length)));
        var indentation = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();
        for (int i = 0; i < lineBuffer.Length; ++i)
        {
            if (lineBuffer[i] == '\t')
            {
                indentation.Append('\t');
            }
            else
            {
                indentation.Append(' ');
            }
        }
        return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(indentation);
    }

    /// <summary>
    /// Gets the indentation whitespace of <paramref name="line"/>.
    /// </summary>
    /// <param name="snapshot">The buffer.</param>
    /// <param name="line">Index of a line to get the indentation of.</param>
    public static ReadOnlySpan<char> GetLineIndentationString(this ITextSnap snapshot, int line) =>
        line >= 0 && line <= snapshot.Count
            ? Renvilia.Text.StringExtensions.GetWhitespaceSpan(snapshot.GetLineAsSpan(line))
            : ReadOnlySpan<char>.Empty;

    public static Span Span(this ITextSnap snapshot)
    {
        // A null snapshot gives Span.Invalid instead of throwing.
        if (snapshot == null)
            return Renvilia.PHP.Text.Span.Invalid;

        return new Renvilia.PHP.Text.Span(0, snapshot.TextLength);
    }
}
