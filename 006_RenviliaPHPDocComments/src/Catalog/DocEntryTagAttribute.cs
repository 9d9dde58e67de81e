using Renvilia.Text.Snippets;
using System;

namespace Renvilia.PHP.DocComments.Catalog
{
    /// <summary>
    /// Declares Description of a tag.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public class DocEntryTagAttribute : Attribute
    {
        /// <summary>
        /// Tag name.
        /// </summary>
        public string TagName { get; }

        /// <summary>
        /// Optional URI of the tag definition/documentation.
        /// </summary>
        public string Uri { get; }

        /// <summary>
        /// Snippet definition used when listed in code completion.
        /// </summary>
        public SnippetDefinition Snippet { get; }

        /// <summary>
        /// Creates tag definition.
        /// </summary>
        /// <param name="tagname">Tag name of the definition.</param>
        /// <param name="documentation">Optional snippet in TexMate format of the tag used for code completion.</param>
        /// <param name="link">Optional URI to the tag definition.</param>
        public DocEntryTagAttribute(string tagname, string documentation = null, string link = null)
        {
            // AllowMultiple lets one class declare several tags. Inherited is false, so derived
            // classes get none of these.
            this.TagName = tagname;
            // The snippet text is converted once, when the attribute is constructed, so code
            // completion reads the parsed definition.
            this.Snippet = SnippetDefinition.FromTexMate(documentation);
            this.Uri = link;
        }
    }
}
