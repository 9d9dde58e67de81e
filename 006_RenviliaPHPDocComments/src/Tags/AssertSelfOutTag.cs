using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.DocComments.Tags;

/// <summary>
/// <code>
/// &#64;phpstan-self-out, psalm-this-out, phpstan-this-out tag.
/// </code> tag.
/// </summary>
[DocEntryTag("phpstan-self-out")]
[DocEntryTag("phpstan-this-out")]
[DocEntryTag("psalm-this-out")]
public class AssertSelfOutTag : AssertTag
{
    /// <inheritdoc />
    protected override bool AllowsVariableName => false;

    /// <inheritdoc />
    public override bool IsThisOut => true;
}
