/*
 * Exposes a tagger provider for structure tags on Phalanger buffers that forwards each buffer to
 * the Outlining PhpBlockTaggerProvider.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(ITaggerProvider)), ContentType("Phalanger"), TagType(typeof(IStructureTag))]
    internal sealed class PhpBlockTaggerProvider : ITaggerProvider
    {
        #region ITaggerProvider Members

        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // When the created tagger does not implement ITagger<T>, the as cast gives null
            // instead of throwing.
            return PHP.VisualStudio.Language.Editor.Outlining.PhpBlockTaggerProvider.CreateTagger(buffer) as ITagger<T>;
        }

        #endregion
    }
}
