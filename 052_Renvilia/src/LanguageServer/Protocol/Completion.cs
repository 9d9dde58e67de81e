/*
 * Completion request parameters: the document position inherited from TextDocumentPositionParams,
 * plus a context telling how completion was triggered and which character triggered it.
 */
using System.Text.Json.Serialization;
using static Renvilia.LanguageServer.Protocol.CompletionTriggerKind;

namespace Renvilia.LanguageServer.Protocol
{
    // https://github.com/Microsoft/language-server-protocol/blob/gh-pages/_specifications/specification-current.md#completion-request-leftwards_arrow_with_hook

    public class CompletionParams : TextDocumentPositionParams
    {
        public CompletionContext context { get; set; }
    }

    public class CompletionContext
    {
        public CompletionTriggerKind triggerKind { get; set; }
        public string triggerCharacter { get; set; }
    }
}
