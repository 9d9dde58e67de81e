/*
 * Converts doc-block text into a simple Markdown string. ToMarkdown has the text parse itself into
 * tokens, then walks them in order, writing each token's Markdown form into one StringBuilder and
 * passing plain text to AppendTextAsMarkdown.
 */
using System;
using System.Text;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.DocComments.Text;

/// <summary>
/// Extension methods on <see cref="IDocBlockText"/>.
/// </summary>
public static class DocBlockTextExtensions
{
    /// <summary>
    /// Converts <see cref="IDocBlockText"/> to simple markdown string.
    /// </summary>
    /// <param name="docBlockText">Source text.</param>
    /// <returns>Simple markdown string.</returns>
    public static string ToMarkdown(this IDocBlockText docBlockText)
    {
        // A null argument throws, while empty content returns an empty string without parsing.
        if (docBlockText == null)
        {
            throw new ArgumentNullException(nameof(docBlockText));
        }

        if (string.IsNullOrEmpty(docBlockText.Content))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(docBlockText.Content.Length);
        var tokens = docBlockText.Parse();
        foreach (var sourceToken in tokens)
        {
            switch (sourceToken.Token)
            {
                case DocBlockTextTokens.ListItem:
                    // List items must begin on their own line, so a break is added only when the
                    // builder already holds text not ending in a newline; a list at the very start
                    // gets no leading blank line.
                    if (sb.Length != 0 && !StringUtils.IsNewLineCharacter(sb[^1]))
                    {
                        sb.AppendLine();
                    }

                    sb.Append("- ");

                    sb.AppendLine(sourceToken.Text);

                    break;

                // Blank lines around "---" keep Markdown from reading it as a heading underline
                // for the preceding text.
                case DocBlockTextTokens.Separator:
                    sb.AppendLine();
                    sb.AppendLine("---");
                    sb.AppendLine();

                    break;

                case DocBlockTextTokens.SinglelineCode:
                // See references are shown as inline code, the same as single-line code.
                case DocBlockTextTokens.See:
                    sb.Append('`');
                    sb.Append(sourceToken.Text);
                    sb.Append('`');

                    break;

                case DocBlockTextTokens.MultilineCode:
                    // Lang becomes the fence's info string; an empty Lang gives a plain fence.
                    sb.AppendLine($"```{sourceToken.Lang}");
                    sb.AppendLine(sourceToken.Text);
                    sb.AppendLine("```");

                    break;

                case DocBlockTextTokens.BoldOpen:
                // Open and close emit the same marker because Markdown uses one delimiter for
                // both.
                case DocBlockTextTokens.BoldClose:
                    sb.Append("**");

                    break;

                case DocBlockTextTokens.ItalicOpen:
                case DocBlockTextTokens.ItalicClose:
                    sb.Append("__"); // documentation markdown does not understand single "_"

                    break;

                case DocBlockTextTokens.Link:
                    sb.Append($"[{sourceToken.Text}]({sourceToken.Url})");

                    break;

                default:
                    AppendTextAsMarkdown(sb, sourceToken.Text);

                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Appends the text unchanged from index zero; null or empty text adds nothing.
    /// </summary>
    private static void AppendTextAsMarkdown(StringBuilder sb, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        int start = 0;
        if (start < text.Length)
        {
            sb.Append(text, start, text.Length - start);
        }
    }
}
