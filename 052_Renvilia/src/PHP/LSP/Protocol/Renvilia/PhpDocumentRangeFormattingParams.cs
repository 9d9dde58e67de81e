/*
 * Range formatting request parameters extended with an array of text edits taken from the JSON
 * property htmlEdits.
 */
using Renvilia.LanguageServer.Protocol;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LSP.Protocol.Renvilia;

class PhpDocumentRangeFormattingParams : DocumentRangeFormattingParams
{
    [JsonPropertyName("htmlEdits")]
    public TextEdit[] HtmlEdits { get; set; }
}
