/*
 * Registers the link tag; the link text stays unparsed in Text.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("link", "@link ${1:https://www.example.com}")]
    public sealed class LinkTag : CommonTag
    {
    }
}
