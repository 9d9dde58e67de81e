using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Provides tags that highlight instances of tokens sharing the same name or deriving from the same type instance as the token under the caret.
    /// </summary>
    public static class HighlightWordTaggerProvider
    {
        /// <summary>
        /// Every view over the same buffer shares one tagger kept in the buffer properties; AddRef
        /// is called for each caller, including the one that created it.
        /// </summary>
        public static ITagger<TextMarkerTag> CreateTagger(ITextView view, ITextBuffer buffer)
        {
            // single tagger per buffer
            var tagger = buffer.Properties.GetOrCreateSingletonProperty<HighlightWordTagger>(() =>
            {
                return new HighlightWordTagger(view, buffer);
            });

            tagger.AddRef();

            return tagger;
        }
    }
}
