/*
 * Registers the error tagger for "Twigx" buffers, ordered ahead of the default error tagger, and
 * builds a new TwigErrorTagger on each request, cast to the asked tag type.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.Errors
{
    [Export(typeof(ITaggerProvider))]
    [ContentType("Twigx")]
    [TagType(typeof(IErrorTag))]
    [Order(Before = "Default Error Tagger")]
    internal sealed class TwigErrorTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            return (ITagger<T>)new TwigErrorTagger(buffer);
        }
    }
}
