using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;

namespace Renvilia.PHP.Refactoring
{
    internal static class DocBlockExtensions
    {
        /// <summary>
        /// The <c>@param</c> tags of the doc block, in the order they are written.
        /// </summary>
        public static IEnumerable<ParamTag> GetParams(this IDocBlock phpdoc)
        {
            foreach (var tag in DocCommentExtensions.OfType<ParamTag>(phpdoc))
            {
                yield return tag;
            }
        }
    }
}
