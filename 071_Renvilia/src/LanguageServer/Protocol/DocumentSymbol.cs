/*
 * A symbol found in a document, with its full range, its selection range, and nested child symbols
 * that form a tree; keys use the property names as written.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentSymbol
    {
        public string name { get; set; }

        public SymbolKind kind { get; set; }

        public string detail { get; set; }

        public Range range { get; set; }

        public Range selectionRange { get; set; }

        public IEnumerable<DocumentSymbol> children { get; set; }
    }
}
