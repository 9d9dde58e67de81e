/*
 * Declares the @throws tag and its aliases, read as a type with a description through
 * TypeVarDescTag.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@throws ExceptionType description</c>.
    /// </summary>
    [DocEntryTag("throws", "@throws ${1:\\Exception}")]
    [DocEntryTag("throw")]
    [DocEntryTag("exception")]
    public sealed class ExceptionTag : TypeVarDescTag
    {
        /// <summary>
        /// This tag takes no variable name.
        /// </summary>
        protected override bool AllowsVariableName => false;
    }
}
