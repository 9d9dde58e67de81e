using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Parameters of the request to format a document while typing.
    /// </summary>

    [JsonObject]
    class DocumentOnTypeFormattingParams
    {
        /// <summary>
        /// The document to format.
        /// </summary>
        public TextDocumentIdentifier textDocument { get; set; }
        
        /// <summary>
        /// The position at which this request was sent.
        /// </summary>
        public Position position { get; set; }

        /// <summary>
        /// The character that has been typed.
        /// </summary>
        public char ch { get; set; }

        /// <summary>
        /// The format options.
        /// </summary>
        public FormattingOptions options { get; set; }        
    }
}
