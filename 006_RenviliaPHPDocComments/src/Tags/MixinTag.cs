/*
 * Registers the mixin tag, whose type is read without a following variable name.
 */
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("mixin")]
    public sealed class MixinTag : TypeVarDescTag
    {
        protected override bool AllowsVariableName => false;
    }
}
