/*
 * Carries only the identifier of the document whose folding ranges are requested.
 */
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    sealed class FoldingRangeParams
    {
        public TextDocumentIdentifier textDocument { get; set; }
    }
}
