using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Free text follows; the snippet puts a placeholder at tab stop 1.
    /// </summary>
    [DocEntryTag("todo", documentation: "@todo ${1:text}")]
    public sealed class TodoTag : CommonTag
    {
    }
}
