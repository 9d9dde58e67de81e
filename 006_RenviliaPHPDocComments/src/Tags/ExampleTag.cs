using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// The snippet offers a location followed by a description, both kept in the raw text.
    /// </summary>
    [DocEntryTag("example", "@example ${1:location} ${2:description}")]
    public sealed class ExampleTag : CommonTag
    {
        /// <summary>Gets the example text (unmodified string contetnt).</summary>
        public string Example => this.Text;
    }
}
