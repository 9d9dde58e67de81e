/*
 * Registers the magic tag by name alone, with CommonTag's plain Text.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("magic")]
    public sealed class MagicTag : CommonTag
    {
    }
}
