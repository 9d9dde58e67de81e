/*
 * Holds an incoming JSON-RPC message as deserialized, keeping id and params as raw JsonElement
 * values so each handler parses them for its own method. TryGetIdAsLong gives a typed view of the
 * id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.LanguageServer.JsonRpc
{
    /// <summary>
    /// Deserialized message.
    /// //https://microsoft.github.io/language-server-protocol/specifications/specification-current/
    /// </summary>
    public sealed class RpcRequest
    {
        [JsonPropertyName("id")]
        public JsonElement Id { get; set; }

        [JsonPropertyName("method")]
        public string Method { get; set; }

        [JsonPropertyName("params")]
        public JsonElement Params { get; set; }

        /// <summary>
        /// Response only.
        /// </summary>
        [JsonPropertyName("result")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public JsonElement Result { get; set; }

        /// <summary>
        /// Response only.
        /// </summary>
        [JsonPropertyName("error")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement Error { get; set; }

        /// <summary>
        /// Gets <see cref="Id"/> as <see cref="long"/>.
        /// </summary>
        public bool TryGetIdAsLong(out long result)
        {
            // A missing id leaves kind Undefined and a string id is not converted, so both give
            // false; a number such as 3.5, or one beyond the Int64 range, fails in TryGetInt64.
            if (Id.ValueKind == JsonValueKind.Number)
            {
                return Id.TryGetInt64(out result);
            }

            result = default;
            return false;
        }
    }
}
