/*
 * Type tag for "psalm-yield" that sets both AllowWordPressArraySyntax and AllowsVariableName to
 * false.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("psalm-yield")]
    public sealed class YieldTag : TypeVarDescTag
    {
        protected override bool AllowWordPressArraySyntax => false;
        protected override bool AllowsVariableName => false;
    }
}
