using System;
using System.Reflection;

internal class AssemblyVersionInfo
{
    /// <summary>
    /// VersionNumber feeds both StableVersion and Version, so changing it here changes every
    /// version string derived from it.
    /// </summary>
    public const string VersionNumber = "1.88.18463";                   // assembly:AssemblyVersion in AssemblyInfo.cs and resources (Product.wxs)
    public const string VSMajorVersion = "17";                          // built with VS 2022
    private const string VSVersionSuffix = "2022";
    public const string VSVersion = VSMajorVersion + ".0";              // assembly:AssemblyVersionInfo in AssemblyInfo.cs
    public const string StableVersion = VersionNumber;                  // stable VS version
    /// <summary>
    /// Version appends the suffix as a fourth part, for example "1.88.18463.2022".
    /// </summary>
    public const string Version = VersionNumber + "." + VSVersionSuffix;    // assembly:AssemblyFileVersion in AssemblyInfo.cs and resources (HTML Project Template.vstemplate, VSIX)

    public static readonly DateTime BuildDate = new DateTime(2026, 2, 06);
}
