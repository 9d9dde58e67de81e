using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Twig;

namespace Renvilia.VisualStudio.Twig.Command
{
    /// <summary>
    /// Twigx Language Controller Factory Export
    /// </summary>
    [ContentType("Twigx")]
    [Name("TwigController")]
    [Order]
    [Export(typeof(IControllerFactory))]
    public class TwigControllerFactory : IControllerFactory
    {
        /// <summary>
        /// Completion Broker Import
        /// </summary>
        [Import]
        ICompletionBroker _completion { get; set; }

        /// <summary>
        /// Service Import
        /// </summary>
        [Import]
        IProjectManagerService _service { get; set; }
       
        /// <summary>
        /// Get Controllers List containing the Twig command handler.
        /// </summary>
        /// <param name="textView">Editor ITextView</param>
        /// <param name="textBuffer">ITextBuffer</param>
        /// <returns>List of possible controllers which returns TwigCommandHandler</returns>
        public IEnumerable<ICommandTarget> GetControllers(ITextView textView, ITextBuffer textBuffer)
        {
            // A fresh handler is built for each call, so every view and buffer pair gets its own
            // handler, holding the shared project service and completion broker that MEF imports
            // into this factory. The handler is the only controller returned for the "Twigx"
            // content type.
            return new List<ICommandTarget> { new TwigCommandHandler(_service, textView, textBuffer, _completion) };
        }
    }

}
