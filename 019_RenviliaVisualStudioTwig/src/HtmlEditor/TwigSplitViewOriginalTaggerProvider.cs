using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows;
using Microsoft.WebTools.Languages.Html.Editor;

namespace Renvilia.VisualStudio.Twig.HtmlEditor
{
    /// <summary>
    /// Define and editor (<see cref="IViewTaggerProvider"/>)
    /// in the visible side of the split view interface.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Twig Templates")]
    [TagType(typeof(TextMarkerTag))]
    internal sealed class TwigSplitViewOriginalTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Indiacte the editor that a tagger is avaible for this
        /// content type
        /// </summary>
        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            // Key and Value are taken in the opposite order to the generated-side provider, so
            // each side maps positions to the other.
            return new TwigSplitViewTagger(
                view, 
                buffer,
                p => p.Key,
                p => p.Value,
                (margin, original) =>
                {
                    // From the template side the other view is the margin's origin view; no view
                    // is given for the original side.
                    if (!original)
                        return margin.OriginView;

                    return null;
                }
            ) as ITagger<T>;
        }
    }
}
