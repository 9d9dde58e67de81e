/*
 * Maps the @annotation doc tag onto CommonTag, adding no parsing or members beyond its attribute
 * registration.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@annotation</c> tag.
    /// </summary>
    [DocEntryTag("annotation", null, "https://www.doctrine-project.org/projects/doctrine-annotations/en/1.10/index.html")]
    public sealed class AnnotationTag : CommonTag
    {
        public AnnotationTag() : base() { }
    }
}
