/*
 * Exports the PHP signature help source for "Phalanger" buffers. It is ordered before the default
 * provider, so PHP sources are offered first.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF.IntelliSense
{
    [Export(typeof(ISignatureHelpSourceProvider))]
    [Name("PHP Signature Help Source")]
    [Order(Before = "default")]
    [ContentType("Phalanger")]
    internal sealed class PhpSignatureHelpSourceProvider : ISignatureHelpSourceProvider
    {
        /// <summary>
        /// MEF fills this import before the editor asks for a source. Each created source receives
        /// it.
        /// </summary>
        [Import]
        internal ISignatureHelpBroker SignatureHelpBroker { get; set; }

        #region ISignatureHelpSourceProvider Members

        public ISignatureHelpSource TryCreateSignatureHelpSource(ITextBuffer textBuffer)
        {
            // The singleton property is keyed per buffer, so repeated requests for one buffer
            // return the first PhpSignatureHelpSource rather than building another.
            return textBuffer.Properties.GetOrCreateSingletonProperty(() => new PhpSignatureHelpSource(textBuffer, SignatureHelpBroker));
        }

        #endregion
    }
}
