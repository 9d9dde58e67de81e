/// <summary>
/// Builds version strings by concatenating constants: StableVersion gives "1.26.10606", and Version
/// appends the suffix to give "1.26.10606.2015".
/// </summary>
internal class AssemblyVersionInfo
{
    public const string ReleaseVersion = "1.26";
    public const string ChangesetNumber = "10606";
    public const string VSMajorVersion = "14";
    private const string VSVersionSuffix = "2015";
    public const string VSVersion = VSMajorVersion + ".0";

    public const string StableVersion = ReleaseVersion + "." + ChangesetNumber;
    public const string Version = StableVersion + "." + VSVersionSuffix;
}
