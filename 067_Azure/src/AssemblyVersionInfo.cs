/*
 * Holds fixed build and release identifiers as constants. The composite strings repeat the parts:
 * StableVersion is ReleaseVersion and ChangesetNumber joined by a dot.
 */
using System;

#pragma warning disable 1591

internal class AssemblyVersionInfo
{
	public static readonly DateTime BuildDate = new DateTime(2023, 3, 20);

	public const string ReleaseVersion = "1.72";
	public const string ChangesetNumber = "17587";
	public const string VSMajorVersion = "14";
	private const string VSVersionSuffix = "2015";
	public const string VSVersion = "14.0";
	public const string StableVersion = "1.72.17587";
	/// <summary>
	/// Version extends StableVersion with VSVersionSuffix, giving 1.72.17587.2015.
	/// </summary>
	public const string Version = "1.72.17587.2015";
}
