/*
 * Defines the JSON-RPC message shapes exchanged with the client: an incoming request with its id,
 * method name and params object, an outgoing response, and an outgoing notification without an id.
 * Json.NET attributes map each property to its lower-case wire name. The response can also write
 * itself by hand through IJsonSerializable.
 */
using System.IO;
using Renvilia.PHP.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvilia.PHP.LanguageServer.JsonRpc
{
    internal interface IJsonSerializable
    {
        void Serialize(TextWriter output);
    }

    [JsonObject]
    internal sealed class RpcRequest
    {
        [JsonProperty("id")]
        public object Id { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        /// <summary>
        /// Params is kept as a JObject and is left unconverted here.
        /// </summary>
        [JsonProperty("params")]
        public JObject Params { get; set; }
    }

    [JsonObject]
    internal sealed class RpcResponse<T> : IJsonSerializable
    {
        [JsonProperty("id")]
        public object Id { get; set; }

        [JsonProperty("result")]
        public T Result { get; set; }

        /// <summary>
        /// The error member is left out when null, so a successful response carries only id and
        /// result.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public object Error { get; set; }

        void IJsonSerializable.Serialize(System.IO.TextWriter output)
        {
            output.Write('{');
            // The hand-written form always writes id and result, even when result is null, and
            // appends error only when it is set; for id 7 and result true with no error it writes
            // {"id":7,"result":true}.
            output.Write("\"id\":"); JsonHelper.WriteJsonValue( output, Id ); output.Write(',');
            output.Write("\"result\":"); JsonHelper.WriteJsonValue(output, Result);
            if (Error != null) { output.Write(",\"error\":"); JsonHelper.WriteJsonValue(output, Error); }
            output.Write('}');
        }
    }

    [JsonObject]
    internal sealed class RpcNotification<T>
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("params")]
        public T Params { get; set; }
    }
}
