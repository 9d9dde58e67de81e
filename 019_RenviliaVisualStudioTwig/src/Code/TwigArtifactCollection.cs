/*
 * Decides whether an edit around Twig delimiters forces the base artifact collection to treat the
 * change as destructive. It looks at the edited text plus one character on each side, before and
 * after the edit. An edit counts as destructive only when that window contains a delimiter
 * character and the edit is not a single character inserted or removed between an opening and a
 * closing character.
 */
using Renvilia.VisualStudio.Editor.Htmlx;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Twig.Code
{
    public class TwigArtifactCollection : ArtifactCollection
    {
        public TwigArtifactCollection(IArtifactProcessor artifactProcessor) : base(artifactProcessor)
        {

        }

        public TwigArtifactCollection(IEnumerable<IArtifactProcessor> artifactProcessors) : base(artifactProcessors)
        {

        }

        // Helpers

        private static bool IsOpen(char c)
        {
            return c == '{' || c == '%';
        }

        private static bool IsClose(char c)
        {
            return c == '}' || c == '%';
        }

        private static bool IsOther(char c)
        {
            return c != '{' && c != '%' && c != '}' && c != '#' && c != '-';
        }

        private static bool IsReduced(string str)
        {
            // Matches two-character windows with nothing typed between their delimiters, such as
            // "{}", "a%" or "{a".
            return str.Length == 2 && ((str[0] == '{' && str[1] == '}') || (IsOther(str[0]) && IsClose(str[1])) || (IsOpen(str[0]) && IsOther(str[1])));
        }

        private static bool IsExtended(string str)
        {
            // Matches the three-character forms those windows take after one ordinary character is
            // inserted, such as "{a}", "ab%" or "{ab".
            return str.Length == 3 && ((IsOpen(str[0]) && IsOther(str[1]) && IsClose(str[2])) || (IsOther(str[0]) && IsOther(str[1]) && IsClose(str[2])) || (IsOpen(str[0]) && IsOther(str[1]) && IsOther(str[2])));
        }

        private static bool IsAdded(string oldT, string newT)
        {
            return IsReduced(oldT) && IsExtended(newT);
        }

        private static bool IsRemoved(string oldT, string newT)
        {
            return IsExtended(oldT) && IsReduced(newT);
        }

        /// <summary>
        /// For example, inserting "a" between "{" and "}" turns the window "{}" into "{a}". That is
        /// added, so the result is false even though braces are present.
        /// </summary>
        public override bool IsDestructiveChange(int start, int oldLength, int newLength, ITextProvider oldText, ITextProvider newText)
        {
            var oldSpan = new TextRange(start - 1, oldLength + 2);
            var newSpan = new TextRange(start - 1, newLength + 2);

            // An edit at offset 0 or at the very end has no neighbour on one side. It is always
            // reported as destructive.
            if (!new TextRange(0, oldText.Length).Contains(oldSpan) ||
                !new TextRange(0, newText.Length).Contains(newSpan))
                return true;

            string oldTokens = oldText.GetText_Workaround(oldSpan.Start, oldSpan.Length);
            string newTokens = newText.GetText_Workaround(newSpan.Start, newSpan.Length);
            bool oldTransition = oldTokens.IndexOfAny(TwigArtifactProcessor.DelimiterCharacters) >= 0;
            bool newTransition = newTokens.IndexOfAny(TwigArtifactProcessor.DelimiterCharacters) >= 0;

            bool added = IsAdded(oldTokens, newTokens);
            bool removed = IsRemoved(oldTokens, newTokens);

            // An edit that puts a delimiter in or takes one out leaves a window containing a
            // delimiter character, so such edits are destructive.
            return (oldTransition || newTransition) && !added && !removed;
        }

        public override IReadOnlyCollection<IArtifact> ReflectTextChange(int start, int oldLength, int newLength)
        {
            return base.ReflectTextChange(start, oldLength, newLength);
        }
    }
}
