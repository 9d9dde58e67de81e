using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Registers "group"; the group name is the raw text after the tag.
    /// </summary>
    [DocEntryTag("group", "@group ${1:group}")]
    public sealed class GroupTag : CommonTag
    {
        /// <summary>Gets the group text (unmodified string contetnt).</summary>
        public string Group => this.Text;
    }
}
