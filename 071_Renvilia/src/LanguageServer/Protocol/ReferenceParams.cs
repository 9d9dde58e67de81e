using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class ReferenceParams : TextDocumentPositionParams
    {
        /// <summary>
        /// Include the declaration of the current symbol.
        /// </summary>
        [JsonProperty("includeDeclaration")]
        public bool IncludeDeclaration { get; set; }
    }
}
