/*
 * Exports an outlining-region tagger provider for "Phalanger" buffers to the editor, passing each
 * buffer to the Editor namespace's tagger factory.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(ITaggerProvider))]
    [ContentType("Phalanger")]
    [TagType(typeof(IOutliningRegionTag))]
    sealed class PhpOutliningTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // The cast through object lets the generic cast compile; at runtime it throws
            // InvalidCastException if the returned tagger is non-null and isn't an ITagger<T>.
            return (ITagger<T>)(object)Editor.PhpOutliningTaggerProvider.CreateTagger(buffer);
        }
    }
}
