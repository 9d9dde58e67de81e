/*
 * Registers the param-out tags, which parse like param tags but report IsOutParam as true.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("param-out")]
    [DocEntryTag("psalm-param-out")]
    public class ParamOutTag : ParamTag
    {
        public override bool IsOutParam => true;
    }
}
