/*
 * Exports an MEF provider of error tags for Phalanger buffers, ordered before the default
 * provider, and hands the actual tagger creation to Taggers.ErrorTaggerProvider.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.MEF
{
    /// <summary>
    /// Provides the error tagger.
    /// </summary>
    [Export(typeof(ITaggerProvider))]
    [TagType(typeof(IErrorTag))]
    [ContentType("Phalanger")]
    [Order(Before = "default")]
    sealed class ErrorTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // The as cast yields null when the requested T does not match the returned tagger.
            return Taggers.ErrorTaggerProvider.CreateTagger(buffer) as ITagger<T>;
        }
    }
}
