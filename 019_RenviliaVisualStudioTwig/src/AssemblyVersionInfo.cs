/*
 * Holds version constants as compile-time strings. Version appends the Visual Studio year suffix
 * to the version number, and VSVersion appends ".0" to the major version.
 */
using System;

#pragma warning disable CA1707

class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";
    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = VersionNumber;
    public const string Version = VersionNumber + "." + VSVersionSuffix;

    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
