using System.Diagnostics.CodeAnalysis;

namespace Renvilia.PHP.LanguageServer;

/// <summary>
/// Configure how .editorconfig files are discovered.
/// </summary>
public enum EditorConfigMode
{
    /// <summary>
    /// Default VS Code-based mode. Windows style paths.
    /// </summary>
    On = 0,

    /// <summary>
    /// Compatibility support for IntelliJ. Very different path resolution. Windows style paths.
    /// </summary>
    On_IntelliJ,

    /// <summary>
    /// Never implicitly support EditorConfig files. Windows style paths.
    /// </summary>
    Off,

    /// <summary>
    /// Always support EditorConfig files (VS Code mode). Windows style paths.
    /// </summary>
    Force,

    /// <summary>
    /// Always support EditorConfig files (IntelliJ mode). Windows style paths.
    /// </summary>
    Force_Intellij,

    /// <summary>
    /// Default is to Force EditorConfig support (Windows style paths).
    /// </summary>
    Default = Force
}
