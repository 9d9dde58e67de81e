/*
 * Registers brace completion for the "Phalanger" content type. One export turns on the editor's
 * default completion for parentheses, double and single quotes, curly braces and square brackets.
 * A second export, a session provider for the same pairs, defers each request to the shared editor
 * Braces logic.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF.Editor
{
    [ContentType("Phalanger")]
    [Export(typeof(IBraceCompletionDefaultProvider)), BracePair('(', ')'), BracePair('\"', '\"'), BracePair('\'', '\''), BracePair('{', '}'), BracePair('[', ']')]
    internal sealed class BraceCompletionProvider : IBraceCompletionDefaultProvider
    {
    }

    [ContentType("Phalanger")]
    [Export(typeof(IBraceCompletionSessionProvider)), BracePair('(', ')'), BracePair('\"', '\"'), BracePair('\'', '\''), BracePair('{', '}'), BracePair('[', ']')]
    internal sealed class BraceCompletionDisabler : IBraceCompletionSessionProvider
    {
        #region IBraceCompletionSessionProvider Members

        /// <summary>
        /// The editor calls this for each opening brace typed. It never supplies a session of its
        /// own. It returns the inverse of ShouldCreateSession for the same view, point and pair.
        /// </summary>
        public bool TryCreateSession(ITextView textView, SnapshotPoint openingPoint, char openingBrace, char closingBrace, out IBraceCompletionSession session)
        {
            session = null;
            // The negation means this provider reports true only when the shared logic says no
            // session should be created.
            return !global::PHP.VisualStudio.Language.Editor.Braces.BraceCompletionProvider.ShouldCreateSession(textView, openingPoint, openingBrace, closingBrace);
        }

        #endregion
    }
}
