using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Registered without a snippet, unlike most tags here.
    /// </summary>
    [DocEntryTag("copyright")]
    public sealed class CopyrightTag : CommonTag
    {
        /// <summary>Gets the copyright text (unmodified string contetnt).</summary>
        public string Copyright => this.Text;
    }
}
