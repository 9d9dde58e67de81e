/*
 * Supplies the PHP quick info source for Phalanger buffers, created with exception throwing turned
 * off.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [Name("PHP QuickInfo Provider")]
    [ContentType("Phalanger")]
    internal sealed class PhpQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
    {
        IAsyncQuickInfoSource IAsyncQuickInfoSourceProvider.TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            // A null buffer yields no source instead of failing on the Properties access below.
            if (textBuffer == null)
            {
                return null;
            }

            // Stored in the buffer's property bag, so later requests for the same buffer reuse the
            // first instance.
            return textBuffer.Properties.GetOrCreateSingletonProperty(() => new PhpQuickInfoSource(textBuffer, throwExceptions: false));
        }
    }
}
