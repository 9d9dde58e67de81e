/*
 * Registers the internal tag; its description stays as plain CommonTag Text.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("internal", "@internal ${1:description}")]
    public sealed class InternalTag : CommonTag
    {
    }
}
