internal class AssemblyVersionInfo
{
    /// <summary>
    /// Release version of the application.
    /// </summary>
    /// <remarks>
    /// Each version after a dot should contain as many digits as necessary on each version upgrade.
    /// i.e. Upgraded from 1.9 to 1.10: Change next line from "1.9" to "1.10";
    /// i.e. Upgraded from 1.20 to 2.0: Change next line from "1.20" to "2.0"
    /// </remarks>
    public const string ReleaseVersion = "1.23";

    /// <summary>
    /// ChangeSet number where all files have been submitted into VSS/SVN repository.
    /// </summary>
    /// <remarks>
    /// Changeset number should be updated before each main product build (version should be changed) to reflect the current state of the sources.
    /// </remarks>
    public const string ChangesetNumber = "9750";

    public const string VSMajorVersion = "14";
    private const string VSVersionSuffix = "2015";
    /// <summary>
    /// Appends ".0" to the major version, giving "14.0".
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";
    public const string StableVersion = ReleaseVersion + "." + ChangesetNumber;
    /// <summary>
    /// Composed from the constants above, so with ReleaseVersion "1.23" and ChangesetNumber "9750"
    /// this yields "1.23.9750.2015". Updating either source constant changes it without editing
    /// this line.
    /// </summary>
    public const string Version = StableVersion + "." + VSVersionSuffix;
}
