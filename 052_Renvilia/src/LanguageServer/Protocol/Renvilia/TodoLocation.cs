namespace Renvilia.LanguageServer.Protocol.Renvilia;

/// <summary>
/// Location of a tagged comment in a document.
/// </summary>
internal struct TodoLocation
{
    /// <summary>
    /// Location of the entire comment; the tag has its own range in tagRange.
    /// </summary>
    public Location location;
    public string tag;
    public Range tagRange;
    public string content;
}
