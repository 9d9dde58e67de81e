using System;

namespace Renvilia.PHP.LanguageServer.Text;

/// <summary>
/// Which version of the syntax tree is requested.
/// </summary>
internal enum AstVersionContract
{
    /// <summary>
    /// The latest tree that parsed without errors, which may be older than the text; 0 is the
    /// default.
    /// </summary>
    LatestValid = 0,
    Latest = 1,
    Cached = 2,
}

/// <summary>
/// Which snapshot is used.
/// </summary>
internal enum SnapshotContext
{
    Current = 0,
    LatestSnapshot = 1,
}

/// <summary>
/// Side effects of a text change.
/// </summary>
[Flags]
internal enum TextChangeSideEffect
{
    None = 0,
    TokensDiffer = 1,
    BracesDiffer = 2,
    /// <summary>
    /// Destructive is 3, both flags set.
    /// </summary>
    Destructive = TokensDiffer | BracesDiffer,
}
