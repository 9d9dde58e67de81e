/*
 * Parameters for formatting after a typed character: document, position, the character and
 * formatting options.
 */
namespace Renvilia.LanguageServer.Protocol
{
    class DocumentOnTypeFormattingParams
    {
        public TextDocumentIdentifier textDocument { get; set; }
        public Position position { get; set; }
        public char ch { get; set; }
        public FormattingOptions options { get; set; }
    }
}
