/*
 * Supplies the PHP completion source for Phalanger buffers, one per buffer, built with the
 * completion and signature help brokers that MEF imports into this provider.
 */
using System.ComponentModel.Composition;
using Micro = Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;


namespace PHP.VisualStudio.Language.MEF.IntelliSense
{
    /// <summary>
    /// Implementation of a code completion source for PHP content.
    /// </summary>
    [Export(typeof(Micro.ICompletionSourceProvider))]
    [ContentType("Phalanger")]
    [Name("PHP Code Completion")]
    internal sealed class PhpCompletionSourceProvider : Micro.ICompletionSourceProvider
    {
        /// <summary>
        /// Filled by MEF imports; read only when a buffer's first completion source is built.
        /// </summary>
        [Import]
        internal Micro.ICompletionBroker CompletionBroker { get; set; }

        [Import]
        internal Micro.ISignatureHelpBroker SignatureBroker { get; set; }

        Micro.ICompletionSource Micro.ICompletionSourceProvider.TryCreateCompletionSource(ITextBuffer buffer)
        {
            // Later calls for the same buffer return the stored source, even if the broker
            // properties have since changed.
            return buffer.Properties.GetOrCreateSingletonProperty(
                () => new PHP.VisualStudio.Language.IntelliSense.PhpCompletionSource(
                    buffer,
                    CompletionBroker,
                    SignatureBroker));
        }
    }
}
