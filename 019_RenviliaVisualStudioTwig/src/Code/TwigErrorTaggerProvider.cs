/*
 * Hands the editor the Twig error tagger. It keeps one per buffer in the buffer's property bag, so
 * every request for that buffer shares one tagger and its subscription to the syntax tree.
 */
using Renvilia.VisualStudio.Twig;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor.Text;
using PHP.VisualStudio.Language.Nodes;
using System.ComponentModel.Composition;
using System.Linq;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Provides syntax errors from two sources: (1) the template artifacts and
    /// (2) the parsed template syntax tree.
    /// </summary>
    [Export(typeof(ITaggerProvider))]
    [ContentType(TwigConstants.TemplatesContentType)]
    [Order(Before = "Default Error Tagger")]
    [TagType(typeof(IErrorTag))]
    internal sealed class TwigErrorTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // Resolved on the first artifact request and reused afterward.
            HtmlClassifier classifier = null;
            // The cast yields null when the cached tagger cannot serve the requested tag type T.
            // ITagger is covariant, so a request for IErrorTag is served.
            return buffer.Properties.GetOrCreateSingletonProperty(
                () => new TwigErrorTagger(
                    () => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(buffer))).ArtifactCollection,
                    buffer)
                    ) as ITagger<T>;
        }
    }
}
