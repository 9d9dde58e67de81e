/*
 * Holds build metadata as constants: a build date, version numbers, and a combined Version made by
 * joining the version number and a private suffix with a dot.
 */
using System;

class AssemblyVersionInfo
{
    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";
    public const string VSVersion = "17.0";
    public const string StableVersion = "1.88.18463";
    public const string Version = "1.88.18463" + "." + VSVersionSuffix;
}
