/*
 * Outgoing JSON-RPC request with strongly typed params, written by hand into a Utf8JsonWriter. The
 * id goes through the JsonElement type info from CommonRpcContext, and params through the
 * caller-supplied type info.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.LanguageServer.JsonRpc
{
    internal struct RpcRequest<TParams> : IRpcMessage<TParams>
    {
        [JsonPropertyName("id")]
        public JsonElement Id { get; set; }

        [JsonPropertyName("method")]
        public string Method { get; set; }

        [JsonPropertyName("params")]
        public TParams Params { get; set; }

        #region IRpcData, IRpcMessage

        public void Serialize(Utf8JsonWriter w, JsonTypeInfo<TParams> paramInfo)
        {
            w.WriteStartObject();
            w.WritePropertyName(JsonEncodedTexts.s_jsonrpc);
            w.WriteStringValue(JsonEncodedTexts.s_2_0);

            // A default JsonElement has kind Undefined, so leaving Id unset produces a message
            // without an id.
            if (Id.ValueKind != JsonValueKind.Undefined)
            {
                w.WritePropertyName(JsonEncodedTexts.s_id);
                JsonSerializer.Serialize(w, Id, CommonRpcContext.Writer.JsonElement);
            }

            w.WritePropertyName(JsonEncodedTexts.s_method);
            JsonHelper.WriteJsonValue(w, Method);

            // Params is written every time, unlike RpcNotification, which drops default values.
            w.WritePropertyName(JsonEncodedTexts.s_params);
            JsonSerializer.Serialize(w, Params, paramInfo);

            w.WriteEndObject();
        }
        #endregion
    }
}
