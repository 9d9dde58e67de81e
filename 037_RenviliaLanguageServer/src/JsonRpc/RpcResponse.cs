/*
 * Outgoing JSON-RPC response that writes either a result or an error for the request with the same
 * id. Serialize emits the jsonrpc header and the id, then picks one branch depending on Error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.LanguageServer.JsonRpc
{
    public struct RpcResponse<T> : IRpcMessage<T>
    {
        [JsonPropertyName("id")]
        public JsonElement Id { get; set; }

        [JsonPropertyName("result")]
        public T Result { get; set; }

        [JsonPropertyName("error")]
        public ResponseError Error { get; set; }

        #region IRpcData, IRpcMessage

        public void Serialize(Utf8JsonWriter w, JsonTypeInfo<T> resultInfo)
        {
            w.WriteStartObject();
            w.WritePropertyName(JsonEncodedTexts.s_jsonrpc);
            w.WriteStringValue(JsonEncodedTexts.s_2_0);

            w.WritePropertyName(JsonEncodedTexts.s_id);
            JsonSerializer.Serialize(w, Id, CommonRpcContext.Writer.JsonElement);

            // When Error is null the result is written even if it is default; when Error is set
            // the result is left out, so the client sees only the error.
            if (Error == null)
            {
                w.WritePropertyName(JsonEncodedTexts.s_result);
                JsonSerializer.Serialize(w, Result, resultInfo);
            }
            else
            {
                w.WritePropertyName("error");
                JsonSerializer.Serialize(w, Error, CommonRpcContext.Writer.ResponseError);
            }

            w.WriteEndObject();
        }
        #endregion
    }
}
