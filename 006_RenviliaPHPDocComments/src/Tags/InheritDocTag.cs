/*
 * Registers inheritDoc by name alone; it adds nothing beyond CommonTag's members.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("inheritDoc")]
    public sealed class InheritDocTag : CommonTag
    {
    }
}
