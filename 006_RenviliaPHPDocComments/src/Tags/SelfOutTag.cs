using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Represents self-out/this-out type tag of PHPStan.
    /// <c>@phpstan-self-out Request(string $path)</c>.
    /// </summary>
    [DocEntryTag("phpstan-self-out")]
    [DocEntryTag("phpstan-this-out")]
    public class SelfOutTag : TypeVarDescTag
    {
        /// <summary>
        /// These tags name a type only, with no $variable after it.
        /// </summary>
        protected override bool AllowsVariableName => false;

        /// <summary>
        /// Allows the richer type syntax, such as the call-like form in the example above.
        /// </summary>
        protected override bool ExtendedTypeNameSyntax => true;
    }

    /// <summary>
    /// Represents staticvar type tag.
    /// <c>@staticvar Request(string $path)</c>.
    /// Writes to the variable on the same line with specified type.
    /// </summary>
    [DocEntryTag("staticvar")]
    public sealed class StaticVarTag : TypeVarDescTag
    {
        /// <summary>
        /// The variable comes from the same line, so the tag itself takes no name.
        /// </summary>
        protected override bool AllowsVariableName => false;
    }
}
