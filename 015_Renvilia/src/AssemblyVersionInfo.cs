/*
 * Holds constant version strings and a build date for the assembly, with Version built by joining
 * VersionNumber and a private suffix.
 */
using System;

#region Version Info

internal class AssemblyVersionInfo
{    
    public const string VersionNumber = "1.85.17154";
    public const string VSMajorVersion = "16";
    private const string VSVersionSuffix = "2019";
    public const string VSVersion = "16.0";
    public const string StableVersion = VersionNumber;

    public const string Version = VersionNumber + "." + VSVersionSuffix;

    public static readonly DateTime BuildDate = new DateTime(2025, 4, 9);
}

#endregion
