using System;

[assembly: System.Reflection.AssemblyVersionAttribute("1.88.18463.0")]
[assembly: System.Reflection.AssemblyCopyrightAttribute("(c) RENVILIA")]
[assembly: System.Reflection.AssemblyFileVersionAttribute("1.88.18463.2022")]
[assembly: System.Reflection.AssemblyProductAttribute("PHP Tools for Visual Studio")]
[assembly: System.Reflection.AssemblyConfigurationAttribute("1.88.18463.2022")]
[assembly: System.Reflection.AssemblyCompanyAttribute("RENVILIA")]
[assembly: System.Reflection.AssemblyTrademarkAttribute("RENVILIA")]
[assembly: System.Reflection.AssemblyMetadataAttribute("Serviceable", "True")]
[assembly: System.Reflection.AssemblyMetadataAttribute("ReleaseDate", "1/1/2026")]
[assembly: System.Reflection.AssemblyMetadataAttribute("IsStable", "False")]
[assembly: System.Reflection.AssemblyMetadataAttribute("VsVersion", "17.0")]
[assembly: System.Reflection.AssemblyMetadataAttribute("ProgressiveLoad", "True")]
[assembly: System.Reflection.AssemblyMetadataAttribute("MinFrameworkVersionRequired", "4.7.2")]
[assembly: System.Reflection.AssemblyMetadataAttribute("DownloadPage", "https://downloads.example/visualstudio/community/")]

/// <summary>
/// Holds the version values as constants, so they can appear wherever C# requires a compile-time
/// constant, such as attribute arguments.
/// </summary>
internal class AssemblyVersionInfo
{
    public const string VersionNumber = "1.88.18463";

    public const string VSMajorVersion = "17";
    private const string VSVersionSuffix = "2022";
    /// <summary>
    /// The concatenation is folded at compile time into "17.0", the same text as the VsVersion
    /// metadata above.
    /// </summary>
    public const string VSVersion = VSMajorVersion + ".0";
    /// <summary>
    /// Aliases VersionNumber, so this reads "1.88.18463" and follows any change to VersionNumber.
    /// </summary>
    public const string StableVersion = VersionNumber;
    /// <summary>
    /// A separate literal that matches the file version attribute above, so both must be edited
    /// together.
    /// </summary>
    public const string Version = "1.88.18463.2022";

    /// <summary>
    /// Static readonly rather than const, because C# does not allow DateTime constants.
    /// </summary>
    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6);
}
