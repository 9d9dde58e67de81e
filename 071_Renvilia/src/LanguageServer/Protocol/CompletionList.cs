/*
 * Wraps a sequence of completion items with an incompleteness flag. It writes them as JSON through
 * an explicit interface implementation, so Serialize can only be reached through
 * IJsonSerializable.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    struct CompletionList : Renvilia.PHP.LanguageServer.JsonRpc.IJsonSerializable
    {
        [JsonProperty("isIncomplete")]
        public bool IsIncomplete { get; set; }

        [JsonProperty("items")]
        public IEnumerable<CompletionItem> Items { get; set; }

        void PHP.LanguageServer.JsonRpc.IJsonSerializable.Serialize(System.IO.TextWriter output)
        {
            output.Write('{');
            output.Write("\"isIncomplete\":");
            PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, IsIncomplete);
            output.Write(",\"items\":[");
            // The first flag keeps commas between elements only. A null Items still writes
            // "items":[], so the client receives an empty array rather than null.
            bool first = true;
            if (Items != null)
            {
                foreach (var i in Items)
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
