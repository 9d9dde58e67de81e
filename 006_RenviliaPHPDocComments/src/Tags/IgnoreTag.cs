/*
 * Registers the ignore tag; its description stays as plain Text from CommonTag.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("ignore", "@ignore ${1:description}")]
    public sealed class IgnoreTag : CommonTag
    {
    }
}
