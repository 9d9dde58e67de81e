namespace Renvilia.PHP.LanguageServer.Project;

/// <summary>
/// Describes the handling of short open tags.
/// </summary>
enum ShortOpenTagEnum
{
    /// <summary>
    /// Auto is 0, so it is also the value of a default-initialized field.
    /// </summary>
    Auto = 0,

    True = 1,

    False = 2,

    Default = Auto
}
