using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Twig SplitView Language Controller Factory Export
    /// </summary>
    [ContentType("GeneratedPhp")]
    [Name("TwigSplitViewController")]
    [Order]
    [Export(typeof(IControllerFactory))]
    public class TwigSplitViewControllerFactory : IControllerFactory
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
        /// Get Controllers List containing the split view command handler.
        /// </summary>
        /// <param name="textView">Editor ITextView</param>
        /// <param name="textBuffer">ITextBuffer</param>
        /// <returns>List of possible controllers which returns TwigSplitViewCommandHandler</returns>
        public IEnumerable<ICommandTarget> GetControllers(ITextView textView, ITextBuffer textBuffer)
        {
            // Only the "GeneratedPhp" preview buffer reaches this factory, and it gets one new
            // handler for each call. Unlike the template factory, this handler is built with no
            // arguments, so the imported completion broker and project service are not passed to
            // it and it has no reference to the view or buffer.
            return new List<ICommandTarget> {

                    new TwigSplitViewCommandHandler () };
        }
    }

}
