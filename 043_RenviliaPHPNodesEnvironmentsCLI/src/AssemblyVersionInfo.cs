/*
 * Holds the version strings that the assembly attributes above stamp onto the assembly; the file
 * and informational versions are built from the version number plus a suffix.
 */
using System;

[assembly: System.Reflection.AssemblyVersion("1.88.18463")]
[assembly: System.Reflection.AssemblyFileVersion(AssemblyVersionInfo.Version)]
[assembly: System.Reflection.AssemblyInformationalVersion(AssemblyVersionInfo.Version)]
class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";
    /// <summary>
    /// Joins the major number with ".0", giving "17.0".
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = VersionNumber;
    public const string Version = VersionNumber + "." + VSVersionSuffix;

    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
