namespace Renvilia.PHP.LSP.Protocol.Renvilia;

/// <summary>
/// Language of an embedded artifact.
/// </summary>
internal enum PhpArtifactLanguage
{
    /// <summary>
    /// Numbered from 1, so 0 is not a defined value.
    /// </summary>
    PHP = 1,
    JavaScript = 2,
    CSS = 3,
    Blade = 4,
}

/// <summary>
/// Kind of location of an embedded artifact.
/// </summary>
internal enum PhpArtifactLocationKind
{
    /// <summary>
    /// The location is not known (an artifact of a language that has no HTML context).
    /// </summary>
    Unknown = 0,
    HTML = 1,
    HtmlAttribute = 2,
    Style = 3,
    Script = 4,
    HTMLComment = 5,

    /// <summary>
    /// Inside an unfinished HTML tag, among its name and attributes.
    /// </summary>
    HtmlTags = 6,

    // names the artifacts provider uses for the kinds above
    StyleSheet = Style,
    JScript = Script,
}
