/*
 * Colors the signature-help popup: when the buffer carries a signature-help session whose selected
 * signature is a PhpSignature, its display parts become classification spans.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.Editor;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Classify
{
    public class PhpSignatureHelpClassifier : IClassifier
    {
        public event System.EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        private ITextBuffer _buffer;

        public PhpSignatureHelpClassifier(ITextBuffer subjectBuffer)
        {
            _buffer = subjectBuffer;
        }

        public System.Collections.Generic.IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            ISignatureHelpSession session;
            if (_buffer.Properties.TryGetProperty(typeof(ISignatureHelpSession), out session))
            {
                PhpSignature signature = session.SelectedSignature as PhpSignature;

                // The display parts only match this buffer when the signature's Content equals the
                // whole current text; any other text yields no spans.
                if (signature != null && signature.Content == _buffer.CurrentSnapshot.GetText())
                    return WpfTokenExtension.ToClassificationSpans(
                        signature.DisplayParts,
                        span.Snapshot);
            }

            return EmptyArray<ClassificationSpan>.Instance;
        }
    }
}
