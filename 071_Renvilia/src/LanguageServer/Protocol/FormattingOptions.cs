/*
 * Formatting settings: the tab width and whether indentation uses spaces rather than tabs.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class FormattingOptions
    {
        [JsonProperty("tabSize")]
        public int TabSize { get; set; }

        [JsonProperty("insertSpaces")]
        public bool InsertSpaces { get; set; }
    }
}
