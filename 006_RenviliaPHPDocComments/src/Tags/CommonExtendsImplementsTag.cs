namespace Renvilia.PHP.DocComments.Tags;

/// <summary>
/// Common base for <c>@implements</c> and <c>@extends</c>.
/// </summary>
public abstract class CommonExtendsImplementsTag : ExtendsImplementsTag
{
    /// <inheritdoc />
    public override bool IsRequire => false;
}

/// <summary>
/// Common base for the requiring variants of <c>@extends</c> and <c>@implements</c>.
/// </summary>
public abstract class CommonRequireExtendsImplementsTag : ExtendsImplementsTag
{
    /// <inheritdoc />
    public override bool IsRequire => true;
}
