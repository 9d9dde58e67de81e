/*
 * Maps the @api doc tag onto CommonTag; unlike its sibling tags, it is not sealed.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@api</c> tag.
    /// </summary>
    [DocEntryTag("api")]
    public class ApiTag : CommonTag
    {
        public ApiTag() : base() { }
    }
}
