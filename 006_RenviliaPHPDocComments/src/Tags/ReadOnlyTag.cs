/*
 * Registers readonly and its psalm and phpstan forms; any text stays in CommonTag.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("readonly")]
    [DocEntryTag("psalm-readonly")]
    [DocEntryTag("phpstan-readonly")]
    public sealed class ReadOnlyTag : CommonTag
    {

    }
}
