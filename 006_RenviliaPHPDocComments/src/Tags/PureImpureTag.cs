/*
 * Registers the purity tags; PureTag and ImpureTag share IPureTag and differ only in the IsPure
 * value they report.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("pure")]
    [DocEntryTag("psalm-pure")]
    [DocEntryTag("phpstan-pure")]
    public sealed class PureTag : CommonTag, IPureTag
    {
        public bool IsPure => true;
    }

    [DocEntryTag("phpstan-impure")]
    public sealed class ImpureTag : CommonTag, IPureTag
    {
        public bool IsPure => false;
    }
}
