/*
 * Registers the return tags, read as a type with WordPress array syntax but without a variable
 * name.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("return", "@return ${1:mixed}")]
    [DocEntryTag("psalm-return")]
    [DocEntryTag("phpstan-return")]
    public sealed class ReturnTag : TypeVarDescTag
    {
        protected override bool AllowsVariableName => false;
        protected override bool AllowWordPressArraySyntax => true;
    }
}
