/*
 * Exports a tagger provider for Smarty buffers that runs ahead of the default error tagger; every
 * call returns a new SmartySyntaxReporter.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Smarty.Errors
{
    [Export(typeof(ITaggerProvider))]
    [ContentType("Smarty")]
    [Order(Before = "Default Error Tagger")]
    [TagType(typeof(IErrorTag))]
    internal sealed class SmartyErrorProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // The cast holds because ITagger is covariant, so an ITagger<ErrorTag> is also an
            // ITagger<IErrorTag>.
            return (ITagger<T>)new SmartySyntaxReporter();
        }
    }
}
