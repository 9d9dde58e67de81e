using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Registers "package"; the package name is the raw text after the tag.
    /// </summary>
    [DocEntryTag("package", "@package ${1:category}")]
    public sealed class PackageTag : CommonTag
    {
        /// <summary>Gets the category text (unmodified string contetnt).</summary>
        public string PackageName => this.Text;
    }
}
