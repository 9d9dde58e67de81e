/*
 * Exposes a tagger provider for outlining region tags on Phalanger buffers, forwarding each buffer
 * to the Outlining PhpOutliningFromFragmentsTaggerProvider.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(ITaggerProvider)), ContentType("Phalanger"), TagType(typeof(IOutliningRegionTag))]
    internal sealed class PhpOutliningFromFragmentsTaggerProvider : ITaggerProvider
    {
        #region ITaggerProvider Members

        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // A tagger that does not fit the requested T becomes null through the as cast.
            return PHP.VisualStudio.Language.Editor.Outlining.PhpOutliningFromFragmentsTaggerProvider.CreateTagger(buffer) as ITagger<T>;
        }

        #endregion
    }
}
