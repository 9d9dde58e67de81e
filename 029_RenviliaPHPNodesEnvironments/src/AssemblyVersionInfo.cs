/// <summary>
/// Build-time version constants: Version appends the suffix to VersionNumber, giving
/// "1.88.18463.2022", and VSVersion gives "17.0".
/// </summary>
internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";

    public const string VSMajorVersion = "17";

    private const string VSVersionSuffix = "2022";
    public const string VSVersion = VSMajorVersion + ".0";

    public const string StableVersion = VersionNumber;
    public const string Version = StableVersion + "." + VSVersionSuffix;

    public static readonly System.DateTime BuildDate = new System.DateTime(2026, 02, 06);
}
