namespace Renvilia.LanguageServer.Utils;

/// <summary>
/// Scope in which symbols are resolved.
/// </summary>
public enum ResolveScope
{
    /// <summary>
    /// Values grow from the narrowest scope to the widest.
    /// </summary>
    ThisFileOnly = 1,
    ThisProjectOnly = 2,
    ProjectAndReferences = 3,
    EntireWorkspace = 4,
}
