/*
 * Holds build and version constants as compile-time strings, plus a fixed build date.
 */
using System;

internal class AssemblyVersionInfo
{
    public const string ReleaseVersion = "1.72";
    public const string ChangesetNumber = "17587";
    public const string VSMajorVersion = "14";
    private const string VSVersionSuffix = "2015";
    public const string VSVersion = "14.0";
    public const string StableVersion = "1.72.17587";
    /// <summary>
    /// Literal composed of ReleaseVersion, ChangesetNumber and VSVersionSuffix; it is not computed,
    /// so editing those leaves it stale.
    /// </summary>
    public const string Version = "1.72.17587.2015";

    public static readonly DateTime BuildDate = new DateTime(2023, 3, 20);
}
