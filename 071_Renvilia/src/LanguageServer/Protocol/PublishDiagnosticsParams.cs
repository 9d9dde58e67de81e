/*
 * Holds the diagnostics for one document URI and writes them to JSON by hand through an explicit
 * IJsonSerializable implementation, with each Diagnostic writing its own object into the array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using Renvilia.PHP.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class PublishDiagnosticsParams : IJsonSerializable
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("diagnostics")]
        public IEnumerable<Diagnostic> Diagnostics { get; set; }

        void IJsonSerializable.Serialize(TextWriter output)
        {
            output.Write('{');
            output.Write("\"uri\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, this.Uri);
            output.Write(",\"diagnostics\":[");
            // The first flag puts commas only between elements. A null Diagnostics still writes
            // "diagnostics":[], so the client receives an empty list for the URI.
            bool first = true;
            if (Diagnostics != null)
            {
                foreach (var i in Diagnostics)
                {
                    if (first) first = false;
                    else output.Write(',');
                    i.Serialize(output);
                }
            }
            output.Write(']');
            output.Write('}');
        }
    }
}
