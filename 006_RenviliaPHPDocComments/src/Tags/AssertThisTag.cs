using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.DocComments.Tags;

/// <summary>
/// <code>
/// &#64;psalm-if-this-is
/// </code> tag.
/// </summary>
[DocEntryTag("psalm-if-this-is")]
public class AssertThisTag : AssertTag
{
    /// <inheritdoc />
    protected override bool AllowsVariableName => false;

    /// <inheritdoc />
    public override bool IsThisAssert => true;
}
