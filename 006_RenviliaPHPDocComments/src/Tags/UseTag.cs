/*
 * Type tag registered under three names. It turns off variable names and turns on the extended
 * type-name syntax.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("use", documentation: "@use ${1:name}")]
    [DocEntryTag("psalm-use")]
    [DocEntryTag("phpstan-use")]
    public sealed class UseTag : TypeVarDescTag
    {
        protected override bool AllowsVariableName => false;
        protected override bool ExtendedTypeNameSyntax => true;
    }
}
