/*
 * Exports a view tagger provider of TextMarkerTag for Phalanger content, passing both the view and
 * its buffer on to Taggers.HighlightWordTaggerProvider.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.MEF
{
    /// <summary>
    /// Provides the word highlighting tagger.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Phalanger")]
    [TagType(typeof(TextMarkerTag))]
    sealed class HighlightWordTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Explicit implementation, reachable only through IViewTaggerProvider; the as cast gives
        /// null if T mismatches.
        /// </summary>
        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer) =>
            Taggers.HighlightWordTaggerProvider.CreateTagger(view, buffer) as ITagger<T>;
    }
}
