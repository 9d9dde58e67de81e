using Renvilia.PHP.Ast.DocBlock;

namespace Renvilia.PHP.DocComments
{
    /// <summary>
    /// Helpers reading the entries of a doc block.
    /// </summary>
    public static class DocCommentExtensions
    {
        /// <summary>
        /// The first entry of type <typeparamref name="T"/>, <c>null</c> if there is none or <paramref name="phpdoc"/> is <c>null</c>.
        /// </summary>
        public static T GetElementOfType<T>(this IDocBlock phpdoc) where T : class
        {
            var enumerator = OfType<T>(phpdoc);
            return enumerator.MoveNext() ? enumerator.Current : null;
        }

        /// <summary>
        /// The entries of type <typeparamref name="T"/>, none if <paramref name="phpdoc"/> is <c>null</c>.
        /// </summary>
        public static DocBlockEntriesEnumerator<T> OfType<T>(IDocBlock phpdoc) => Syntax.Ast.PHPDocHelpers.OfType<T>(phpdoc);

        /// <summary>
        /// The <c>@return</c> tag, or <c>null</c>.
        /// </summary>
        public static Tags.ReturnTag GetReturn(this IDocBlock phpdoc) => phpdoc.GetElementOfType<Tags.ReturnTag>();

        /// <summary>
        /// Whether the doc block has an <c>@ignore</c> tag (the element is to be left out of the documentation and completion).
        /// </summary>
        public static bool HasIgnoreTag(this IDocBlock phpdoc) => phpdoc.GetElementOfType<Tags.IgnoreTag>() != null;

        /// <summary>
        /// Whether the doc block has an <c>@internal</c> tag.
        /// </summary>
        public static bool HasInternalTag(this IDocBlock phpdoc) => phpdoc.GetElementOfType<Tags.InternalTag>() != null;

        /// <summary>
        /// Whether the doc block has an <c>@internal</c> tag; the tag is given back.
        /// </summary>
        public static bool HasInternalTag(this IDocBlock phpdoc, out Tags.InternalTag tag) => (tag = phpdoc.GetElementOfType<Tags.InternalTag>()) != null;

        /// <summary>
        /// The summary, or <c>null</c> if there is no doc block.
        /// </summary>
        public static string GetSummary(this IDocBlock phpdoc) => phpdoc?.Summary;

        /// <summary>
        /// Whether the doc block only refers to the documentation of the overridden member: <c>@inheritDoc</c> or <c>{@inheritDoc}</c>.
        /// </summary>
        public static bool IsInheritDoc(this IDocBlock phpdoc)
        {
            return phpdoc != null && (
                phpdoc.GetElementOfType<Tags.InheritDocTag>() != null ||
                (phpdoc.Summary != null && phpdoc.Summary.IndexOf("{@inheritdoc}", System.StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
