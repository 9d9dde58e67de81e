/*
 * Inlay hint request parameters and the hint returned for a position. In JSON a hint omits tooltip
 * when it is null and each padding flag when it is false; the other fields carry no ignore
 * condition.
 */
using System.Text.Json.Serialization;
namespace Renvilia.LanguageServer.Protocol
{
    public class InlayHintParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonPropertyName("range")]
        public Range Range { get; set; }
    }

    public class InlayHint
    {
        public Position position { get; set; }
        public string label { get; set; }
        public InlayHintKind kind { get; set; }
        public TextEdit[] textEdits { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string tooltip { get;set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool paddingLeft { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool paddingRight { get; set; }

        public int data {  get; set; }
    }
}
