using System.Text.Json.Serialization;

namespace Renvilia.PHP.LSP.Protocol.Renvilia;

// Value-object describing what options formatting should use.
class EditorOptions
{
    /// <summary>
    /// Spaces versus tabs, and indent width, as sent by the client for formatting.
    /// </summary>
    [JsonPropertyName("insertSpaces")]
    public bool InsertSpaces { get; set; }

    [JsonPropertyName("tabSize")]
    public int TabSize { get; set; }
}
