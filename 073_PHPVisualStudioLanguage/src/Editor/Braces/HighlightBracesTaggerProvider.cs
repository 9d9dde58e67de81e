using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace PHP.VisualStudio.Language.Editor.Braces
{
    /// <summary>
    /// Hands out one shared tagger per view; callers receive it with a reference already added.
    /// </summary>
    public static class HighlightBracesTaggerProvider
    {
        /// <summary>
        /// Gets the tagger highlighting matching braces in the given view, adding a reference to it.
        /// </summary>
        public static ITagger<TextMarkerTag> CreateTagger(ITextView view, ITextBuffer buffer)
        {
            // it should be guaranteed that only one tagger will be created per view
            HighlightBracesTagger tagger = view.Properties.GetOrCreateSingletonProperty(delegate { return new HighlightBracesTagger(view, buffer); });
            // Each caller takes its own reference, even when the tagger already existed on the
            // view.
            tagger.AddRef();
            return tagger;
        }
    }
}
