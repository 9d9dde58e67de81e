/*
 * Holds assembly version strings as compile-time constants, each built by joining release,
 * changeset and Visual Studio parts with dots.
 */
using System;

/// <summary>
/// Provides assembly version settings for Renvilia.PHP.Editor.Interfaces.
/// </summary>
class AssemblyVersionInfo
{
    public const string ReleaseVersion = "1.26";

    public const string ChangesetNumber = "10606";

    public const string VSMajorVersion = "14";
    private const string VSVersionSuffix = "2015";

    public const string VSVersion = VSMajorVersion + ".0";

    public const string StableVersion = ReleaseVersion + "." + ChangesetNumber;

    /// <summary>
    /// Joins to "1.26.10606.2015", while VSVersion separately gives "14.0".
    /// </summary>
    public const string Version = StableVersion + "." + VSVersionSuffix;
}
