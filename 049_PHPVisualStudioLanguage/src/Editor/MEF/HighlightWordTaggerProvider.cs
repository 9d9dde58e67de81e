using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor.MEF
{
    /// <summary>
    /// Implements a tagger provider for hightlighting matching words tag in PHP files
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Phalanger")]
    [TagType(typeof(TextMarkerTag))]
    internal sealed class HighlightWordTaggerProvider : IViewTaggerProvider
    {
        #region IViewTaggerProvider Members

        /// <summary>
        /// Creates the tagger for hightlighting words
        /// </summary>
        /// <typeparam name="T">tagger type</typeparam>
        /// <param name="view">text view we attach to</param>
        /// <param name="buffer">buffer we attach to</param>
        /// <returns>A new HighlightWordTagger or null</returns>
        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            // Returns null for tag types other than the forwarded tagger's, letting the editor
            // skip this provider.
            return PHP.VisualStudio.Language.Editor.HighlightWordTaggerProvider.CreateTagger(view, buffer) as ITagger<T>;
        }

        #endregion
    }
}
