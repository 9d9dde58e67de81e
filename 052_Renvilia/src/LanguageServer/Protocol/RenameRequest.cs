/*
 * Rename request types: prepare-rename parameters, the prepare response with its range and
 * placeholder text, and rename parameters carrying the new name.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class PrepareRenameParams : TextDocumentPositionParams { }

    class PrepareRenameResponse
    {
        [JsonPropertyName("range")]
        public Range Range { get; set; }

        [JsonPropertyName("placeholder")]
        public string Placeholder { get; set; }


        public PrepareRenameResponse(Range range, string placeholder)
        {
            this.Range = range;
            // A null placeholder throws ArgumentNullException; the range is not checked.
            this.Placeholder = placeholder ?? throw new System.ArgumentNullException(nameof(placeholder));
        }
    }

    class RenameParams : TextDocumentPositionParams
    {
        [JsonPropertyName("newName")]
        public string NewName { get; set; }
    }
}
