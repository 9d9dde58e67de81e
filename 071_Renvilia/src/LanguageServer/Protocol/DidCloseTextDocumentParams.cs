/*
 * Names the document being closed, keyed by its property name textDocument.
 */
namespace Renvilia.LanguageServer.Protocol
{
    class DidCloseTextDocumentParams
    {
        public TextDocumentItem textDocument { get; set; }
    }
}
