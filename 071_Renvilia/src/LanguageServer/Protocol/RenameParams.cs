using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Parameters for the <see cref="MethodNames.Rename"/> method that asks the server rename a symbol.
    /// </summary>

    [JsonObject]
    class RenameParams : TextDocumentPositionParams
    {
        /// <summary>
        /// A new name of the symbol. If the given name is not valid the
        /// request must return a [ResponseError](#ResponseError) with an
        /// appropriate message set.
        /// </summary>
        [JsonProperty("newName")]
        public string NewName { get; set; }
    }
}
