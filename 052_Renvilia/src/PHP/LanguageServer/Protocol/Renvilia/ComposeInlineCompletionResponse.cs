/*
 * Response that lists inline completion suggestions under the JSON key "suggestions"; the list has
 * no initializer, so it stays null unless assigned.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Protocol.Renvilia
{
    class ComposeInlineCompletionResponse
    {
        [JsonPropertyName("suggestions")]
        public IList<RenviliaInlineCompletion> Suggestions { get; set; }
    }
}
