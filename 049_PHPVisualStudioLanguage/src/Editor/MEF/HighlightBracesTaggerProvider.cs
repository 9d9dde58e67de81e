/*
 * Registers a view tagger provider that supplies text marker tags for brace highlighting in
 * Phalanger views, forwarding each request to the Braces HighlightBracesTaggerProvider with the
 * same view and buffer.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor.MEF
{
    /// <summary>
    /// Implements a tagger provider for hightlighting matching braces tag in PHP files
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Phalanger")]
    [TagType(typeof(TextMarkerTag))]
    internal sealed class HighlightBracesTaggerProvider : IViewTaggerProvider
    {
        #region IViewTaggerProvider Members

        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            // The as cast returns null rather than throwing when the created tagger does not
            // implement ITagger<T>.
            return PHP.VisualStudio.Language.Editor.Braces.HighlightBracesTaggerProvider.CreateTagger(view, buffer) as ITagger<T>;
        }

        #endregion
    }
}
