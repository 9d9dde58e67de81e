using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.PHP.Editor.Laravel.Command
{
    /// <summary>
    /// Provides list of typing command handlers.
    /// </summary>
    [Export(typeof(Microsoft.WebTools.Languages.Shared.Editor.Controller.IControllerFactory))]
    [Name("BladeController"), ContentType("htmlx"), Order]
    public class BladeCommandHandlerProvider : Microsoft.WebTools.Languages.Shared.Editor.Controller.IControllerFactory
    {
        /// <summary>
        /// Gets the specialized completion broker for this editor.
        /// </summary>
        [Import]
        ICompletionBroker _completion { get; set; }

        /// <summary>
        /// Service for resolving current project context.
        /// </summary>
        [Import]
        IProjectManagerService _service { get; set; }

        /// <summary>
        /// Called by the web editor for each view and buffer of the "htmlx" content type; the
        /// textBuffer argument is not used, so every handler is bound to the view alone.
        /// </summary>
        public IEnumerable<ICommandTarget> GetControllers(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
        {
            // Returns one new handler per call, sharing the imported completion broker and project
            // service, which MEF sets before this runs.
            return new[] { new BladeCommandHandler(_service, textView, _completion) };
        }
    }
}
