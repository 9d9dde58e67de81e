/*
 * Offers implement suggested actions for Phalanger content by handing the view and buffer to the
 * editor-level PhpImplementSuggestionsProvider.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(ISuggestedActionsSourceProvider))]
    [ContentType("Phalanger")]
    [Name("Implement Suggested Actions")]
    internal sealed class PhpImplementSuggestionsProvider : ISuggestedActionsSourceProvider
    {
        #region ISuggestedActionsSourceProvider Members

        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
        {
            // The guard needs both arguments to be null; a single null argument is not caught and
            // is forwarded to the factory along with the other.
            if (textBuffer == null && textView == null)
            {
                return null;
            }

            return PHP.VisualStudio.Language.Editor.PhpImplementSuggestionsProvider.CreateTagger(textView, textBuffer);
        }

        #endregion
    }
}
