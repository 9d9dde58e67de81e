/*
 * Serializes a JSON-RPC notification, which carries a method name and optional params but no id.
 * Serialize writes the jsonrpc header and the method, then params through the caller-supplied type
 * info, and closes the object.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.LanguageServer.JsonRpc
{
    public struct RpcNotification<T> : IRpcMessage<T>
    {
        [JsonPropertyName("method")]
        public string Method { get; set; }

        [JsonPropertyName("params")]
        public T Params { get; set; }

        #region IRpcData, IRpcMessage

        public void Serialize(Utf8JsonWriter w, JsonTypeInfo<T> paramInfo)
        {
            w.WriteStartObject();
            w.WritePropertyName(JsonEncodedTexts.s_jsonrpc);
            w.WriteStringValue(JsonEncodedTexts.s_2_0);

            w.WritePropertyName(JsonEncodedTexts.s_method);
            JsonHelper.WriteJsonValue(w, Method);

            bool writeParams = true;
            // Params equal to default(T) count as absent, so for a value type such as int, a value
            // of 0 leaves params out entirely.
            if (Params == null || Params.Equals(default(T))) writeParams = false;

            if (writeParams)
            {
                w.WritePropertyName(JsonEncodedTexts.s_params);
                JsonSerializer.Serialize(w, Params, paramInfo);
            }
            w.WriteEndObject();
        }
        #endregion
    }
}
