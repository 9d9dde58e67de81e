/*
 * Two identical factories, both returning the single BlocksFromAstTagger stored in the buffer's
 * properties under its type. Whichever is called first creates the instance, and both then share
 * it and its cache.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.Editor.Outlining
{
    public static class PhpOutliningFromAstTaggerProvider
    {
        public static ITagger<IStructureTag> CreateTagger(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty(() => new BlocksFromAstTagger(buffer));
        }
    }

    public static class PhpBlockTaggerProvider
    {
        public static ITagger<IStructureTag> CreateTagger(ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty(() => new BlocksFromAstTagger(buffer));
        }
    }
}
