/*
 * Holds version constants: a build date, the product version, and the targeted Visual Studio
 * version; Version reads as the stable number followed by the Visual Studio release suffix.
 */
using System;
using System.Diagnostics.CodeAnalysis;

// generated code
[SuppressMessage("StyleCopPlus.StyleCopPlusRules", "SP1000:AddSpacesAfterKeywords")]
internal class AssemblyVersionInfo
{
    public static readonly DateTime BuildDate = new DateTime(2026, 2, 6, 0, 0, 0);
    public const string VersionNumber = "1.88.18463";
    public const string VSMajorVersion = "17";
    private const string VSVersionSuffix = "2022";
    public const string VSVersion = "17.0";
    public const string StableVersion = "1.88.18463";
    public const string Version = "1.88.18463.2022";
}
