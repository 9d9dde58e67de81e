using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Twig.Outlining
{
    /// <summary>
    /// A tagger provider for in buffer outlining.
    /// </summary>
    [Export(typeof(ITaggerProvider))]
    [TagType(typeof(IOutliningRegionTag))]
    [ContentType(TwigConstants.TopContentType)]
    internal sealed class TwigOutliningTaggerProvider : ITaggerProvider
    {
        /// <summary>
        /// CreateTagger returns the outlining tagger associated with the buffer.
        /// </summary>
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // This cast only works when T is the outlining tag type declared by TagType; a new
            // tagger is made on every call.
            return (ITagger<T>)(object)(new TwigOutliningTagger(buffer));
        }
    }
}
