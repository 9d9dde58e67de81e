/*
 * Sets the assembly's company, product and version attributes and builds version constants by
 * concatenation: Version becomes "1.88.18463.2022" and VSVersion becomes "17.0".
 */
using System;
using System.Reflection;

[assembly: AssemblyCompany("Renvilia")]
[assembly: AssemblyProduct("RenviliaPHP.vsix")]
[assembly: AssemblyVersion("1.88.18463.0")]

class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";
    /// <summary>
    /// This is concatenated at compile time, so it stays a const that attributes can use.
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";
    // StableVersion helps keep multiple-files installers compatible with a new version without modifying them.
    public const string StableVersion = VersionNumber;
    public const string Version = VersionNumber + "." + VSVersionSuffix;

    public static readonly DateTime BuildDate = new DateTime(2026, 02, 06);
}
