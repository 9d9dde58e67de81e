/*
 * Lists the characters that trigger formatting while typing: one required first character plus an
 * array of further ones.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentOnTypeFormattingOptions
    {
        [JsonProperty("firstTriggerCharacter")]
        public char FirstTriggerCharacter { get; set; }

        [JsonProperty("moreTriggerCharacter")]
        public char[] MoreTriggerCharacter { get; set; }
    }
}
