/*
 * Registers the "test" tag name and adds nothing to CommonTag.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("test")]
    public sealed class TestTag : CommonTag
    {
    }
}
