/*
 * Completion request parameters: the inherited document position plus an optional trigger context.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class CompletionParams : TextDocumentPositionParams
    {
        public CompletionContext context { get; set; }
    }
  
    [JsonObject]
    class CompletionContext
    {
        public CompletionTriggerKind triggerKind { get; set; }
        /// <summary>
        /// A single char, so each request carries at most one trigger character.
        /// </summary>
        public char triggerCharacter { get; set; }
    }
}
