using System;

/// <summary>
/// Version stamping of all files.
/// </summary>
internal class AssemblyVersionInfo
{
    /// <summary>
    /// StableVersion and Version are built from these constants, so changing one restamps every
    /// assembly. With these values StableVersion is "1.52.13623" and Version is "1.52.13623.2015".
    /// </summary>
    public const string ReleaseVersion = "1.52";

    public const string ChangesetNumber = "13623";

    /// <summary>
    /// Major version component.
    /// </summary>
    public const string VSMajorVersion = "14";

    /// <summary>
    /// Suffix part of the version build.
    /// </summary>
    private const string VSVersionSuffix = "2015";

    /// <summary>
    /// Minor version specifier of the target Visual Studio Version.
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";

    /// <summary>
    /// Build version stamped in all referenced assemblies.
    /// </summary>
    public const string StableVersion = ReleaseVersion + "." + ChangesetNumber;

    /// <summary>
    /// Build version stamped in all referenced assemblies.
    /// </summary>
    public const string Version = ReleaseVersion + "." + ChangesetNumber + "." + VSVersionSuffix;
}
