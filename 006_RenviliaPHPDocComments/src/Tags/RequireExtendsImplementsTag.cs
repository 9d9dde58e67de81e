/*
 * Registers the phpstan and psalm require-extends and require-implements tags. Both subclasses
 * share a base that reads an extended type name with no variable name. Each subclass sets exactly
 * one of the two flags to true, so callers can tell which requirement applies without checking the
 * tag name.
 */
using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    public abstract class RequireExtendsImplementsTag : TypeVarDescTag
    {
        public abstract bool IsRequireExtends { get; }
        public abstract bool IsRequireImplements { get; }
        protected override bool AllowsVariableName => false;
        protected override bool ExtendedTypeNameSyntax => true;
    }

    [DocEntryTag("phpstan-require-implements")]
    [DocEntryTag("psalm-require-implements")]
    public sealed class RequireImplementsTag : RequireExtendsImplementsTag
    {
        public override bool IsRequireExtends => false;
        public override bool IsRequireImplements => true;
    }

    [DocEntryTag("phpstan-require-extends")]
    [DocEntryTag("psalm-require-extends")]
    public sealed class RequireExtendsTag : RequireExtendsImplementsTag
    {
        public override bool IsRequireExtends => true;
        public override bool IsRequireImplements => false;
    }
}
