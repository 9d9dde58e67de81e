using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Tag <c>@no-named-arguments</c>
    /// </summary>
    [DocEntryTag("no-named-arguments")]
    public class NoNamedArgumentsTag : CommonTag
    {
    }
}
