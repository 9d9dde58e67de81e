/*
 * Type definition request parameters, which reuse the document-position fields of
 * TextDocumentPositionParams unchanged.
 */
using Renvilia.LanguageServer.TextDocument;

namespace Renvilia.LanguageServer.Protocol
{
    // Type definition request

    class TypeDefinitionParams : TextDocumentPositionParams
    {
        public TypeDefinitionParams() { }
    }
}
