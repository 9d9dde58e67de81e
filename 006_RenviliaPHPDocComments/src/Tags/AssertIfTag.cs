using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.DocComments.Tags;

/// <summary>
/// <code>
/// &#64;phpstan-assert-if-true/false, &#64;psalm-assert-if-true/false
/// </code> tag.
/// </summary>
[DocEntryTag("phpstan-assert-if-true")]
[DocEntryTag("phpstan-assert-if-false")]
[DocEntryTag("psalm-assert-if-true")]
[DocEntryTag("psalm-assert-if-false")]
public class AssertIfTag : AssertTag
{
    /// <inheritdoc />
    public override bool IsIfTrue => Name.EndsWith("true", StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool IsIfFalse => Name.EndsWith("false", StringComparison.Ordinal);
}
