/*
 * Creates a Smarty completion source for each text buffer the editor asks about. Each source
 * receives the project manager service that MEF injects into this provider.
 */
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Smarty.Completion
{
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType(SmartyConstants.ContentType)]
    [Name("Smarty Code Completion")]
    internal sealed class SmartyCompletionSourceProvider : ICompletionSourceProvider
    {
        /// <summary>
        /// Set by MEF composition through the Import attribute. TryCreateCompletionSource passes it
        /// on as it stands.
        /// </summary>
        [Import] private IProjectManagerService _service;

        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            return new SmartyCompletionSource(_service, textBuffer);
        }
    }
}
