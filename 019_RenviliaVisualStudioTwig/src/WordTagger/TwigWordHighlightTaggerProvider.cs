#nullable disable
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.WordTagger
{
    /// <summary>
    /// Word highlighting for Twig buffers: a new TwigWordHighlightTagger for each view and buffer
    /// requested.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Twig")]
    [TagType(typeof(TextMarkerTag))]
    sealed class TwigWordHighlightTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView view, ITextBuffer buffer) where T : ITag
        {
            return (ITagger<T>)new TwigWordHighlightTagger(view, buffer);
        }
    }

    [Export(typeof(IViewTaggerProvider))]
    [ContentType("GeneratedPhp")]
    [TagType(typeof(TextMarkerTag))]
    sealed class TwigSplitViewSelectionTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView view, ITextBuffer buffer) where T : ITag
        {
            // For generated PHP the tagger takes Value then Key of each pair, and the chooser
            // gives the split-view host's text view for the original side and null for the other.
            return (ITagger<T>)new SplitView.TwigSplitViewTagger(view, buffer, p => p.Value, p => p.Key, (margin, original) =>
            {
                return original ? margin.ViewHost.TextView : null;
            });
        }
    }

    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Twigx")]
    [TagType(typeof(TextMarkerTag))]
    sealed class TwigSplitViewOriginalTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView view, ITextBuffer buffer) where T : ITag
        {
            // The Twigx counterpart swaps both the selectors, to Key then Value, and the view
            // choice, null for the original side and the margin's origin view otherwise, so the
            // two taggers read the same pairs from opposite ends.
            return (ITagger<T>)new SplitView.TwigSplitViewTagger(view, buffer, p => p.Key, p => p.Value, (margin, original) =>
            {
                return original ? null : margin.OriginView;
            });
        }
    }

    /// <summary>
    /// A user-visible marker format with a one-pixel light-blue border at z-order 5, listed as
    /// "Highlight Generated Code" in the font and color settings.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("MarkerFormatDefinition/HighlightGeneratedCode")]
    [UserVisible(true)]
    internal class HighlightWordFormatDefinition : MarkerFormatDefinition
    {
        public HighlightWordFormatDefinition()
        {
            this.Border = new Pen(Brushes.LightBlue, 1);
            this.DisplayName = "Highlight Generated Code";
            this.ZOrder = 5;
        }
    }
}
