namespace Renvilia.PHP.LanguageServer;

/// <summary>
/// Options that define how references to a symbol are processed and returned.
/// </summary>
public enum ReferencesScope
{
    /// <summary>
    /// Will search for references of any symbol or element with a matching name.
    /// </summary>
    Any = 0,

    /// <summary>
    /// Will search only symbols or elements that match the indexed fully qualified name.
    /// </summary>
    Strict = 1,

    /// <summary>
    /// Default scope, same as <see cref="Any"/>.
    /// </summary>
    Default = Any,

    /// <summary>
    /// The server picks the scope; it searches like <see cref="Default"/>.
    /// </summary>
    Auto = Default,
}
