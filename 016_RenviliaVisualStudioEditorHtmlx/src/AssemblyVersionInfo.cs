/// <summary>
/// Compile-time version strings for the extension and its target Visual Studio release, plus a
/// fixed build date exposed as a static field.
/// </summary>
internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    private const string VSVersionSuffix = "2022";
    public const string VSVersion = "17.0";
    public const string StableVersion = "1.88.18463";
    public const string Version = "1.88.18463.2022";

    public static readonly System.DateTime BuildDate = new System.DateTime(2026, 2, 6);
}
