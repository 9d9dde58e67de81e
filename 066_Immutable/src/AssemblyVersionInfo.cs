/*
 * Holds version strings as compile-time constants built by joining other constants, plus a
 * read-only build date set when the type is initialized.
 */
using System;
using System.Runtime.CompilerServices;


internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";
    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = VersionNumber;
    /// <summary>
    /// Joins the version number and the private suffix with a dot, so the suffix shows up only
    /// through this constant.
    /// </summary>
    public const string Version = VersionNumber + "." + VSVersionSuffix;
    public static readonly DateTime BuildDate = new DateTime(2026, 02, 06);
}
