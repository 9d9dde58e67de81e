/*
 * Holds version constants: Version is the version number followed by the suffix, and VSVersion is
 * the major IDE version followed by ".0".
 */
using System;

internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";
    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = VersionNumber;
    public const string Version = VersionNumber + "." + VSVersionSuffix;
    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
