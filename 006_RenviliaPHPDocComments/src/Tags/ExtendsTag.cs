using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// <c>@extends Base&lt;T&gt;</c>: the base class with its template type arguments.
    /// </summary>
    [DocEntryTag("extends", "@extends ${1:Base}<${2:T}>")]
    [DocEntryTag("template-extends")]
    [DocEntryTag("phpstan-extends")]
    [DocEntryTag("psalm-extends")]
    public sealed class ExtendsTag : CommonExtendsImplementsTag
    {
    }

    /// <summary>
    /// <c>@implements Interface&lt;T&gt;</c>: an implemented interface with its template type arguments.
    /// </summary>
    [DocEntryTag("implements", "@implements ${1:Interface}<${2:T}>")]
    [DocEntryTag("template-implements")]
    [DocEntryTag("phpstan-implements")]
    [DocEntryTag("psalm-implements")]
    public sealed class ImplementsTag : CommonExtendsImplementsTag
    {
    }
}
