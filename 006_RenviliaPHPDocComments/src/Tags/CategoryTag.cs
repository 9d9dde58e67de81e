/*
 * Registers the category tag; its text stays unparsed in CommonTag's Text.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("category", "@category ${1:description}")]
    public sealed class CategoryTag : CommonTag
    {
    }
}
