using System;

/// <summary>
/// Provides the build date and Version numbers of the <see cref="!:Renvilia.PHP.Core"/> assemblies.
/// </summary>
internal class AssemblyVersionInfo
{
    /// <summary>
    /// Provides the date on which the product has been built.
    /// </summary>
    public static readonly DateTime BuildDate = new DateTime(2026, 02, 06);
    /// <summary>
    /// The complete version number, major.minor.revision.
    /// </summary>
    public const string VersionNumber = "1.88.18463";
    /// <summary>
    /// The version of the Visual Studio or Visual Studio Tools for Office product.
    /// </summary>
    public const string VSMajorVersion = "17";
    /// <remarks>
    /// An extension to the version of the Visual Studio or Visual Studio Tools for Office product.
    /// </remarks>
    private const string VSVersionSuffix = "2022";
    /// <summary>
    /// The version of the Visual Studio or Visual Studio Tools for Office product.
    /// </summary>
    public const string VSVersion = AssemblyVersionInfo.VSMajorVersion + ".0";
    /// <summary>
    /// The product version (defaults to the complete version number).
    /// May be used as an extension of the "Version" property if VSIX manifest is processed
    /// during build. E.g. "[Version]Version (Expression version)".
    /// </summary>
    public const string StableVersion = AssemblyVersionInfo.VersionNumber;
    /// <summary>
    /// The complete version number of the product.  Consists of the Visual Studio or 
    /// Visual Studio Tools for Office version number in which it supposed to run and the
    /// "standard" prudct version number, visible to the user.
    /// </summary>
    public const string Version = AssemblyVersionInfo.VersionNumber + "." + AssemblyVersionInfo.VSVersionSuffix;
}
