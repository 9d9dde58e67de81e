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
        public static DocBlockEntriesEnumerator<T> OfType<T>(IDocBlock phpdoc) => new DocBlockEntriesEnumerator<T>(phpdoc?.Entries);
    }
}
