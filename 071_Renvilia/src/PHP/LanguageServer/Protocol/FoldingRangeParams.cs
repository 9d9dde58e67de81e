/*
 * Request parameters naming the text document whose folding ranges are wanted.
 */
using Newtonsoft.Json;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    class FoldingRangeParams
    {
        public TextDocumentIdentifier textDocument { get; set; }
    }
}
