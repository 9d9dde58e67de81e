/*
 * Registers the param tags, parsed by TypeVarDescTag with a triple dot allowed before the variable
 * name and with WordPress array syntax enabled.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("param", "@param ${1:mixed} $${2:name}")]
    [DocEntryTag("psalm-param")]
    [DocEntryTag("phpstan-param")]
    public class ParamTag : TypeVarDescTag
    {
        public virtual bool IsOutParam => false;

        protected override bool AllowTrippleDotBeforeVariableName => true;
        protected override bool AllowWordPressArraySyntax => true;
    }
}
