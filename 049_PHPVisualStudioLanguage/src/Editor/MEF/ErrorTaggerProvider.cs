/*
 * Exposes a MEF tagger provider for error tags on Phalanger buffers, forwarding each request to
 * the editor-level ErrorTaggerProvider.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.Editor.MEF
{
    [Export(typeof(ITaggerProvider)), ContentType("Phalanger"), Order(Before="default"), TagType(typeof(IErrorTag))]
    internal sealed class ErrorTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // The as cast yields null when the returned tagger does not fit T.
            return PHP.VisualStudio.Language.Editor.ErrorTaggerProvider.CreateTagger(buffer) as ITagger<T>;
        }
    }
}
