/*
 * Exports a MEF quick info source provider for the Twig content type, ordered before the default
 * presenter. Each call builds a new TwigQuickInfoSource over the given buffer, using the imported
 * project manager service and asstring set to false.
 */
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.QuickInfo
{
    /// <summary>
    /// Exports <see cref="TwigQuickInfoSource"/>.
    /// </summary>
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [Name("Twig QuickInfo Provider")]
    [Order(Before = "Default Quick Info Presenter")]
    [ContentType(TwigConstants.ContentType)]
    internal sealed class TwigQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
    {
        /// <summary>
        /// MEF fills this import before the provider is asked for a source.
        /// </summary>
        [Import]
        IProjectManagerService _service { get; set; }

        IAsyncQuickInfoSource IAsyncQuickInfoSourceProvider.TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            return new TwigQuickInfoSource(_service, textBuffer, false);
        }
    }
}
