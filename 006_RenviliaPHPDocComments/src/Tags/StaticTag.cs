/*
 * Registers the "static" tag name and adds nothing to CommonTag.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("static")]
    public sealed class StaticTag : CommonTag
    {
    }
}
