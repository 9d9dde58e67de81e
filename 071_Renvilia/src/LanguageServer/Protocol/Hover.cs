/*
 * Hover result: a sequence of content items and a nullable range, so a hover may carry no range.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class Hover
    {
        [JsonProperty("contents")]
        public IEnumerable<object> Contents { get; set; }

        [JsonProperty("range")]
        public Range? Range { get; set; }
    }
}
