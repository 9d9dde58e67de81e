namespace Renvilia.PHP.LanguageServer;

/// <summary>
/// Option for the auto import feature.
/// </summary>
public enum AutoImportOption
{
    /// <summary>
    /// Value not specified.
    /// </summary>
    Undefined = 0,

    /// <summary>
    /// Automatically import type into file as specified in config.
    /// </summary>
    AutoImport = 1,

    /// <summary>
    /// Automatically import type into file as FQN (fully qualified name).
    /// </summary>
    FQN = 2,

    /// <summary>
    /// No automatic import.
    /// </summary>
    NoImport = 3,

    /// <summary>
    /// Automatically import types into file creating groups.
    /// </summary>
    AutoImportAndCreateGroups = 4,

    /// <summary>
    /// Automatically import type into file, each use statement on a new line.
    /// </summary>
    NewLine = 5,

    /// <summary>
    /// Automatically imports types into file as specified in config.
    /// </summary>
    Default = AutoImport,

    /// <summary>
    /// Same as <see cref="FQN"/>.
    /// </summary>
    DefaultPhpDoc = FQN,
}

/// <summary>
/// Options for colorizing DocComment types.
/// </summary>
public enum PhpDocColorMode
{
    Default = 0,
    Simple = 1,
    Disable = 2,
    /// <summary>
    /// The default mode colors the types inside doc comments fully.
    /// </summary>
    Vivid = Default,
}
