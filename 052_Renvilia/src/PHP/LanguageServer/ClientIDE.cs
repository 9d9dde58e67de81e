using System.Diagnostics.CodeAnalysis;

namespace Renvilia.PHP.LanguageServer;

/// <summary>
/// Client IDEs we support with special settings.
/// </summary>
public enum ClientIDE
{
    /// <summary>Unknown or unspecified client.</summary>
    Unknown = 0,
    /// <summary>
    /// Unknown is 0, so these take 1 and 2.
    /// </summary>
    VSCode,
    Zed,
}
