/*
 * Gives the editor the command handling for Twig template views. Each call builds a new list
 * holding one TwigCommandHandler, wired to the view, the buffer, the completion broker, the
 * project manager service and a lazy getter for the buffer's template artifacts.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Collections.Generic;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Microsoft.WebTools.Languages.Shared.Editor.Document;
using Microsoft.WebTools.Languages.Shared.Editor.Outlining;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Registers as content editor factory for Twig templates content type
    /// </summary>
    [Export(typeof(IControllerFactory))]
    [ContentType(TwigConstants.TemplatesContentType)]
    [Name("TwigController")]
    [Order]
    public class TwigControllerFactory : IControllerFactory
    {
        [Import]
        ICompletionBroker _completion = null;

        [Import]
        Renvilia.PHP.Nodes.Providers.IProjectManagerService _service = null;

        public IEnumerable<ICommandTarget> GetControllers(ITextView textView, ITextBuffer textBuffer)
        {
            // Resolved on the first artifact request and reused by that handler. Each call to
            // GetControllers has its own cached classifier, unlike the sources that keep one
            // instance per buffer.
            HtmlClassifier classifier = null;
            return new List<ICommandTarget>() { new TwigCommandHandler(
                () => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(textBuffer))).ArtifactCollection, this._service, textView, textBuffer, this._completion) };
        }
    }
}
