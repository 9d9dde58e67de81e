/*
 * Holds compile-time version strings: Version joins the release number and suffix into
 * "1.88.18463.2022", and VSVersion appends ".0" to the major version, giving "17.0".
 */
using System;

internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";

    public const string VSMajorVersion = "17";
    const string VSVersionSuffix = "2022";

    public const string VSVersion = VSMajorVersion /*full integer like "17"*/ + ".0";

    public const string StableVersion = VersionNumber;

    public const string Version = VersionNumber + "." + VSVersionSuffix;

    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
