/// <summary>
/// Holds compile-time version strings, where Version joins VersionNumber and the private suffix
/// into "1.88.18463.2022" and VSVersion gives "17.0".
/// </summary>
internal class AssemblyVersionInfo
{
	public const string VersionNumber = "1.88.18463";
	public const string VSMajorVersion = "17";
	
	private const string VSVersionSuffix = "2022"; 
	
	public const string VSVersion = VSMajorVersion + ".0";
	
	public static readonly System.DateTime BuildDate = new System.DateTime(2026, 2, 6);
	
	public const string StableVersion = "1.88.18463";
	public const string Version = VersionNumber + "." + VSVersionSuffix;
}
