using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Html.Editor;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.WebTools.Languages.Html.Artifacts;

namespace Renvilia.VisualStudio.Twig.HtmlEditor
{
    /// <summary> Defines an editor viewer-level tagger (<see cref="IViewTaggerProvider"/>) that's MEF 
    /// exported for a specific <see cref="IHtmlContentType"/> content type.</summary>
    /// <remarks>The editor (<see cref="IViewTaggerProvider"/>) will call the <see cref="CreateTagger{T}(ITextView, ITextBuffer)"/>
    /// method to tag each <see cref="ITextView"/> object that that gets created. The editor will not tag
    /// the <see cref="ITextView"/>'s if this returns null.</remarks>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("Twig Templates")]
    [TagType(typeof(TextMarkerTag))]
    internal sealed class TwigWordHighlightTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Indiacte the editor that a tagger is avaible for this
        /// content type
        /// </summary>
        ITagger<T> IViewTaggerProvider.CreateTagger<T>(ITextView view, ITextBuffer buffer)
        {
            // The classifier is looked up lazily on first use and cached in the closure, since it
            // may not exist yet when the tagger is created.
            HtmlClassifier classifier = null;
            return new TwigWordHighlightTagger(view, buffer, () => {
                
                return (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(buffer))).ArtifactCollection;
            }) as ITagger<T>;
        }
    }
}
