using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Registers the "author" tag; the snippet has two placeholders, one for the name and one for
    /// the angle-bracketed email.
    /// </summary>
    [DocEntryTag("author", "@author ${1:name} <${2:email}>")]
    public sealed class AuthorTag : CommonTag
    {
        /// <summary>Gets the author text (unmodified string contetnt).</summary>
        public string Author => this.Text;
    }
}
