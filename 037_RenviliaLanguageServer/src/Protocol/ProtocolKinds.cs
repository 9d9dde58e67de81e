namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Error codes of a response. The numbers are those of JSON-RPC and the Language Server
    /// Protocol; they go over the wire as-is.
    /// </summary>
    public enum ErrorCodes
    {
        MethodNotFound = -32601,
        InternalError = -32603,

        /// <summary>
        /// The request was valid but failed.
        /// </summary>
        RequestFailed = -32803,

        /// <summary>
        /// The request was cancelled.
        /// </summary>
        RequestCancelled = -32800,
    }

    /// <summary>
    /// Kind of a symbol; the numbers are those of the Language Server Protocol.
    /// </summary>
    public enum SymbolKind
    {
        File = 1,
        Namespace = 3,
        Class = 5,
        Method = 6,
        Field = 8,
        Enum = 10,
        Interface = 11,
        Function = 12,
        Variable = 13,
        Constant = 14,
        Object = 19,
        Key = 20,
        Null = 21,
        Struct = 23,
    }

    /// <summary>
    /// Kind of a completion item, which picks its icon; the numbers are those of the Language
    /// Server Protocol.
    /// </summary>
    public enum CompletionItemKind
    {
        Text = 1,
        Method = 2,
        Function = 3,
        Field = 5,
        Variable = 6,
        Class = 7,
        Interface = 8,
        Module = 9,
        Unit = 11,
        Keyword = 14,
        Snippet = 15,
        Reference = 18,
        Constant = 21,
        Struct = 22,
    }
}
