/*
 * Supplies Quick Info for Smarty buffers: the editor asks this exported provider for a source per
 * text buffer, and it builds a SmartyQuickInfoSource around the imported project manager service.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Smarty.QuickInfo
{
    /// <summary>
    /// Provides Quick Info information for PHP for Smarty blocks
    /// </summary>
    [Export(typeof(IQuickInfoSourceProvider))]
    [Name("Smarty QuickInfo Provider")]
    [Order(Before = "Default Quick Info Presenter")]
    [ContentType("Smarty")]
    internal sealed class PhpQuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        /// <summary>
        /// MEF sets this import when the provider is composed, before the editor calls
        /// TryCreateQuickInfoSource; each new source gets the same instance.
        /// </summary>
        [Import]
        private IProjectManagerService _service { get; set; }

        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            return new SmartyQuickInfoSource(_service, textBuffer, false);
        }
    }
}
