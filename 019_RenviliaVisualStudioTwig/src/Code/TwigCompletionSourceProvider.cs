/*
 * Creates the completion source for Twig template buffers. It keeps a single instance per buffer
 * in the buffer's property bag, so later requests for the same buffer get the same source.
 */
using Renvilia.VisualStudio.Twig;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared;
using System.ComponentModel.Composition;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Twig.Code
{
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType(TwigConstants.TemplatesContentType)]
    [Name("Twig Code Completion")]
    internal sealed class TwigCompletionSourceProvider : ICompletionSourceProvider
    {
        [Import]
        IProjectManagerService _service = null;

        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            HtmlClassifier classifier = null;
            return textBuffer.Properties.GetOrCreateSingletonProperty<TwigCompletionSource>(
                () =>
                {
                    return new TwigCompletionSource(
                        () => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(textBuffer))).ArtifactCollection,
                        this._service,
                        textBuffer);
                });

        }
    }
}
