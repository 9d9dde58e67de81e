using Renvilia.VisualStudio;

namespace Renvilia.PHP.LanguageServer.Utils;

/// <summary>
/// Interface for settting related to snippet of class, property, function, variable and package PHPDoc.
/// </summary>
internal interface IPHPDocSetting
{
    /// <summary>
    /// Package PHPDoc snippet setting.
    /// </summary>
    PHPDocSnippetSetting/*!*/Package { get; set; }

    /// <summary>
    /// Class PHPDoc snippet setting.
    /// </summary>
    PHPDocSnippetSetting/*!*/Class { get; set; }

    /// <summary>
    /// Property PHPDoc snippet setting.
    /// </summary>
    PHPDocSnippetSetting/*!*/Property { get; set; }

    /// <summary>
    /// Function PHPDoc snippet setting.
    /// </summary>
    PHPDocSnippetSetting/*!*/Function { get; set; }

    /// <summary>
    /// Variable PHPDoc snippet setting.
    /// </summary>
    PHPDocSnippetSetting/*!*/Variable { get; set; }

    /// <summary>
    /// GetterSetter PHPDoc snippet setting.
    /// </summary>
    PHPDocSnippetSetting/*!*/GetterSetter { get; set; }
}
