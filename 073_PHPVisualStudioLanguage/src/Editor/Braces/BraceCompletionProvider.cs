using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor.Braces
{
    /// <summary>
    /// The rule deciding whether a typed brace or quote in PHP code gets its closing pair.
    /// </summary>
    public static class BraceCompletionProvider
    {
        /// <summary>
        /// Whether the editor should auto-close <paramref name="openingBrace"/> typed at <paramref name="openingPoint"/>:
        /// not in comments, and not inside a string or heredoc that began before the brace (a quote there ends the string
        /// or is plain text).
        /// </summary>
        public static bool ShouldCreateSession(ITextView textView, SnapshotPoint openingPoint, char openingBrace, char closingBrace)
        {
            var snapshot = openingPoint.Snapshot;
            if (!snapshot.IsPhpBuffer())
            {
                return true;
            }

            // the typed brace is at the opening point, or just before it when the point follows the brace
            int position = openingPoint.Position;
            if ((position >= snapshot.Length || snapshot[position] != openingBrace) && position > 0)
            {
                position--;
            }

            var tokens = snapshot.TextBuffer.GetTokens();
            int index = tokens.FindTokenAt(position);
            if (index < 0 || index >= tokens.Count)
            {
                return true;
            }

            var token = tokens[index];
            switch (token.Category)
            {
                case TokenCategory.Comment:
                case TokenCategory.LineComment:
                case TokenCategory.BlockComment:
                case TokenCategory.DocComment:
                    return false;

                case TokenCategory.StringLiteral:
                case TokenCategory.Heredoc:
                    return token.Span.Start >= position;

                default:
                    return true;
            }
        }
    }
}
