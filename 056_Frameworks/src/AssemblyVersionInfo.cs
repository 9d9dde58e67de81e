using System;

/// <summary>
/// Contains generated assembly version information.
/// </summary>
internal class AssemblyVersionInfo
{
	/// <summary>
	/// Version number. Contains MajorVersion.MinorVersion.Build.
	/// Version suffix is part of the build number and must be specified separatelly.
	/// </summary>
	public const string VersionNumber = "1.88.18463";

	/// <summary>
	/// VS major version. Used to determine VS integration plugin assembly "informational version" attribute.
	/// </summary>
	public const string VSMajorVersion = "17";
	/// <summary>
	/// Combined with the major version in the full version string, so 17 and 2022 give the trailing
	/// ".2022" of Version.
	/// </summary>
	private const string VSVersionSuffix = "2022";
	public const string VSVersion = "17.0";

	public const string StableVersion = "1.88.18463";
	/// <summary>
	/// Stable version plus the suffix: "1.88.18463" and "2022" give "1.88.18463.2022".
	/// </summary>
	public const string Version = "1.88.18463.2022";
	public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
