using Renvilia.PHP.DocComments.Catalog;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Two tag names map to this class; both expose the text through Version, even the "deprecated"
    /// form whose snippet asks for a message.
    /// </summary>
    [DocEntryTag("deprecated", "@deprecated ${1:message}")]
    [DocEntryTag("deprec", "@deprec ${1:version}")]
    public sealed class DeprecatedTag : CommonTag
    {
        /// <summary>Gets the deprecation tag text (unmodified string contetnt).</summary>
        public string Version => this.Text;
    }
}
