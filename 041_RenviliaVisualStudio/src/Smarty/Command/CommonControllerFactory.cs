using Renvilia.PHP.Nodes.Providers;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Microsoft.VisualStudio.Language.Intellisense;

namespace Renvilia.VisualStudio.Smarty.Command
{
    /// <summary>
    /// In charge of autocompleting smarty tags.
    /// </summary>
    [ContentType("Smartyx")]
    [Name("SmartyController"), Order]
    [Export(typeof(IControllerFactory))]
    public class CommonControllerFactory : IControllerFactory
    {
        /// <summary>
        /// Set by MEF composition after construction, so it is only usable once the factory has
        /// been imported, never from a constructor.
        /// </summary>
        [Import]
        ICompletionBroker _completion { get; set; }

        [Import]
        IProjectManagerService _service { get; set; }

        /// <summary>
        /// Called by the editor framework to get the command controllers for the given view and buffer.
        /// </summary>
        public IEnumerable<ICommandTarget> GetControllers(ITextView textView, ITextBuffer textBuffer)
        {
            // Builds a fresh handler for every view, so no command state is shared between editor
            // views; the buffer argument is not passed on, and the handler works from the view
            // alone.
            return new SmartyCommandHandler[] { new SmartyCommandHandler(_service, textView, _completion) };
        }
    }
}
