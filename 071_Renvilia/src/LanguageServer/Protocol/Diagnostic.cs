/*
 * Holds one reported problem with its range, code, source, message and optional severity, and
 * writes it to JSON by hand in a fixed key order.
 */
using Newtonsoft.Json;
using System.IO;
using Renvilia.PHP.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    struct Diagnostic : IJsonSerializable
    {
        [JsonProperty("range")]
        public Range Range { get; set; }

        [JsonProperty("severity")]
        public int? Severity { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        public void Serialize(TextWriter output)
        {
            output.Write('{');

            output.Write("\"range\":");
            // The range writes its own nested start/end object directly onto the same writer.
            Range.Serialize(output);

            // Code, source and message are always written, even when null; how a null is written
            // is left to WriteJsonValue.
            output.Write(",\"code\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Code);

            output.Write(",\"source\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Source);

            output.Write(",\"message\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Message);

            // Severity is appended last, and only when it has a value, so an unset severity leaves
            // the key out entirely.
            if (Severity != null)
            {
                output.Write(",\"severity\":");
                PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, Severity.Value);
            }

            output.Write('}');
        }

    }
}
