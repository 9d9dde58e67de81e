using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Compile-time version constants. Version joins the number with the year suffix, giving
/// "1.88.18463.2022", and VSVersion is "17.0".
/// </summary>
internal class AssemblyVersionInfo
{
    /// <summary>
    /// Version throughout VisualStudio.
    /// </summary>
    public const string VersionNumber = "1.88.18463";
    /// <summary>
    /// The major version of the Visual Studio.
    /// </summary>
    public const string VSMajorVersion = "17";
    /// <summary>
    /// The release year of the Visual Studio.
    /// </summary>
    private const string VSVersionSuffix = "2022";
    /// <summary>
    /// The VS version for which the current TestAdapter is compiled. e.g., VS2017 version is 15.0
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";
    /// <summary>
    /// Version without any build information.
    /// </summary>
    public const string StableVersion = VersionNumber;
    /// <summary>
    /// Version with any build information.
    /// </summary>
    public const string Version = VersionNumber + "." + VSVersionSuffix;
    /// <summary>
    /// The date that the build was created on.
    /// </summary>
    public readonly static DateTime BuildDate = new DateTime(2026, 02, 06);
}
