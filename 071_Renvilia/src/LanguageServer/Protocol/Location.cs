/*
 * A range inside a document named by its URI string. It is written to JSON by hand as an object
 * holding uri first and then the range's own nested object.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using Renvilia.PHP.LanguageServer.JsonRpc;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    struct Location : IJsonSerializable
    {
        [JsonProperty("uri")]
        public string Uri { get; set; } // could not be DocumentUri due to deserialization

        [JsonProperty("range")]
        public Range Range { get; set; }

        public void Serialize(TextWriter output)
        {
            output.Write('{');
            output.Write("\"uri\":");
            JsonHelper.WriteJsonValue(output, Uri);

            output.Write(",\"range\":");
            // The range writes its own start/end object, so no separate framing is needed here.
            Range.Serialize(output);
            output.Write('}');
        }
    }

}
