/*
 * Registers the global tag, handled entirely by the inherited TypeVarDescTag behaviour.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("global")]
    public sealed class GlobalTag : TypeVarDescTag
    {
    }
}
