/*
 * Maps the @abstract doc tag onto CommonTag, with no parsing or members of its own.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@abstract</c> tag.
    /// </summary>
    [DocEntryTag("abstract")]
    public sealed class AbstractTag : CommonTag
    {
        public AbstractTag() : base() { }
    }
}
