using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Input;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.PlatformUI;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Twig.Code;
using Microsoft.VisualStudio.Language.Intellisense;

namespace Renvilia.VisualStudio.Twig.HtmlEditor
{
    /// <summary>
    /// Define and editor (<see cref="IViewTaggerProvider"/>)
    /// in the visible side of the split view interface.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("GeneratedPhp")]
    [TagType(typeof(TextMarkerTag))]
    internal sealed class TwigSplitViewSelectionTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Indiacte the editor that a tagger is avaible for this
        /// content type
        /// </summary>
        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            // The selector pair is the reverse of the one in the original-side provider, mapping
            // from generated positions back to template positions.
            return new TwigSplitViewTagger(
                view, 
                buffer,
                p => p.Value,
                p => p.Key,
                (margin, original) => 
                {
                    // Returns the view of the hosting margin only when the original side is asked
                    // for, and null otherwise.
                    if (!original) return null;

                    return margin.ViewHost.TextView;
                }
            ) as ITagger<T>;
        }
    }
}
