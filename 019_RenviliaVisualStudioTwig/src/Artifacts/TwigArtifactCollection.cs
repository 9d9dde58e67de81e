/*
 * Decides whether a text edit forces the Twig artifacts to be rebuilt. It widens the edit by one
 * character on each side and checks the old and new text there for Twig delimiter characters. An
 * edit that only inserts or deletes one ordinary character beside delimiters is exempt.
 */
namespace Renvilia.VisualStudio.Twig.Artifacts
{
    using System.Collections.Generic;
    using Renvilia.VisualStudio.Editor.Htmlx;
    using Microsoft.VisualStudio.Text;
    using Microsoft.WebTools.Languages.Html.Artifacts;
    using Microsoft.WebTools.Languages.Shared.Text;

    public class TwigArtifactCollection : ArtifactCollection
    {
        public TwigArtifactCollection(IArtifactProcessor artifactProcessor) : base(artifactProcessor) { }

        public TwigArtifactCollection(IEnumerable<IArtifactProcessor> artifactProcessors) : base(artifactProcessors) { }

        static bool IsOpen(char c) => c == '{' || c == '%';

        static bool IsClose(char c) => c == '}' || c == '%';

        static bool IsOther(char c) => c != '{' && c != '%' && c != '}' && c != '#' && c != '-';

        /// <summary>
        /// Two-character window around an insertion point: an empty brace pair, a plain character
        /// before a closing mark, or an opening mark before a plain character.
        /// </summary>
        static bool IsReduced(string str)
        {
            return str.Length == 2 && ((str[0] == '{' && str[1] == '}') || (IsOther(str[0]) && IsClose(str[1])) || (IsOpen(str[0]) && IsOther(str[1])));
        }

        /// <summary>
        /// Three-character window that matches a reduced window with one plain character put in:
        /// open-plain-close, plain-plain-close or open-plain-plain.
        /// </summary>
        static bool IsExtended(string str)
        {
            return str.Length == 3 && ((IsOpen(str[0]) && IsOther(str[1]) && IsClose(str[2])) || (IsOther(str[0]) && IsOther(str[1]) && IsClose(str[2])) || (IsOpen(str[0]) && IsOther(str[1]) && IsOther(str[2])));
        }

        static bool IsAdded(string oldT, string newT) => IsReduced(oldT) && IsExtended(newT);

        static bool IsRemoved(string oldT, string newT) => IsExtended(oldT) && IsReduced(newT);

        public override bool IsDestructiveChange(int start, int oldLength, int newLength, ITextProvider oldText, ITextProvider newText)
        {
            // Adding one character on each side lets an edit next to a delimiter see that
            // delimiter. Inserting one character at offset 5 gives an old window of (4, 2) and a
            // new window of (4, 3).
            TextRange oldRange = new TextRange(start - 1, oldLength + 2);
            TextRange newRange = new TextRange(start - 1, newLength + 2);

            // Expand range either direction - it is okay if these cross outside the artifacts bounds
            // if old text and new text are out bounds, err on the side of caution and recalculate 
            if (!(new TextRange(0, oldText.Length).Contains(oldRange)) || !(new TextRange(0, newText.Length).Contains(newRange)))
            {
                // An edit at the first or last character of the text has no room for the widened
                // window, so it is always treated as destructive.
                return true;
            }
            string oldRangeText = oldText.GetText_Workaround(oldRange.Start, oldRange.Length);
            string newRangeText = newText.GetText_Workaround(newRange.Start, newRange.Length);
            var oldMeaningChar = oldRangeText.IndexOfAny(TwigArtifactProcessor.DelimiterCharacters) >= 0;
            var newMeaningChar = newRangeText.IndexOfAny(TwigArtifactProcessor.DelimiterCharacters) >= 0;

            var added = IsAdded(oldRangeText, newRangeText);
            var removed = IsRemoved(oldRangeText, newRangeText);

            // Inserting 'x' between '{' and '}' turns "{}" into "{x}", which IsAdded matches, so
            // the edit is not destructive. Inserting '%' gives "{%}", which is not extended, so it
            // is destructive.
            return (oldMeaningChar || newMeaningChar) && !(added || removed);
        }

    }
}
