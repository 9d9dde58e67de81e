/*
 * Looks up the compose lens session that the tagger provider stored in a text view's property bag,
 * returning null when the view has none.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;

namespace PHP.VisualStudio.Language.Editor.ComposeLens
{
    [Export]
    sealed class ComposeLensSessionProvider
    {
        public static IComposeLensSession GetSessionInternal(ITextView view) => view.Properties.TryGetProperty(ComposeLensTaggerProvider.ComposeLensTaggerPropertyKey, out ComposeLensTagger session) ? session : null;

        public IComposeLensSession GetSession(ITextView view) => GetSessionInternal(view);
    }
}
