/*
 * Type tag registered under "var" and two prefixed forms. Its only override turns on
 * AllowWordPressArraySyntax.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("var", documentation: "@var ${1:mixed}")]
    [DocEntryTag("phpstan-var")]
    [DocEntryTag("psalm-var")]
    public sealed class VarTag : TypeVarDescTag
    {
        protected override bool AllowWordPressArraySyntax => true;
    }
}
