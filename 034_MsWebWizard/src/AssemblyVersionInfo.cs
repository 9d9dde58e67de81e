/*
 * Holds the release, changeset and Visual Studio version constants, and composes them into dotted
 * version strings at compile time.
 */
using System;

internal class AssemblyVersionInfo
{
    public const string ReleaseVersion = "1.72";
    public const string ChangesetNumber = "17587";
    public const string VSMajorVersion = "14";

    private const string VSVersionSuffix = "2015";

    public static readonly DateTime BuildDate = new DateTime(2023, 3, 20);

    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = ReleaseVersion + "." + ChangesetNumber;
    /// <summary>
    /// For example, "1.72", "17587" and "2015" combine to "1.72.17587.2015".
    /// </summary>
    public const string Version = StableVersion + "." + VSVersionSuffix;
}
