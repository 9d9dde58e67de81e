/*
 * Defines version constants; Version joins VersionNumber and the suffix, giving "1.88.18463.2022".
 */
using System;
using System.Resources;
using System.Runtime.CompilerServices;

internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    private const string VSVersionSuffix = "2022";
    /// <summary>
    /// VSVersion is the major version plus ".0", giving "17.0".
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = VersionNumber;
    public const string Version = VersionNumber + "." + VSVersionSuffix;
    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
