/*
 * Builds a TextDocument from a protocol TextDocumentItem the client sends.
 */
using Renvilia.LanguageServer.TextDocument;

namespace Renvilia.PHP.LSP.Text
{
    public interface ITextDocumentFactory
    {
        TextDocument Create(Renvilia.LanguageServer.Protocol.TextDocumentItem item);
    }
}
