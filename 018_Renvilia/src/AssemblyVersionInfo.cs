using System;

/// <summary>
/// Defines public members of assembly version info.
/// </summary>
internal class AssemblyVersionInfo
{
    /// <summary>
    /// The assembly (file) version.
    /// </summary>
    public const string VersionNumber = "1.88.18463";

    /// <summary>
    /// The VS major version.
    /// </summary>
    public const string VSMajorVersion = "17";

    /// <summary>
    /// The build date.
    /// </summary>
    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);

    /// <summary>
    /// The suffix of the version number.
    /// </summary>
    private const string VSVersionSuffix = "2022";

    /// <summary>
    /// The string version used by VS.
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";

    /// <summary>
    /// The stable version identifier.
    /// </summary>
    public const string StableVersion = VersionNumber;

    /// <summary>
    /// The official product version number
    /// </summary>
    public const string Version = VersionNumber + "." + VSVersionSuffix;
}
