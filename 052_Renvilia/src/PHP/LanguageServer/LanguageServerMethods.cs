namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// Names of the JSON-RPC methods the server handles; they name the handlers in
    /// <see cref="Renvilia.LanguageServer.JsonRpc.RpcMethodAttribute"/> and serve as the reason
    /// when a handler asks for a parsed document.
    /// </summary>
    static class LanguageServerMethods
    {
        public const string Completion = "textDocument/completion";
        public const string CompletionItemResolve = "completionItem/resolve";
        public const string DocumentSymbol = "textDocument/documentSymbol";
        public const string FoldingRange = "textDocument/foldingRange";
        public const string Hover = "textDocument/hover";
        public const string TextDocumentDefinition = "textDocument/definition";
        public const string TextDocumentImplementation = "textDocument/implementation";
        public const string TextDocumentReferences = "textDocument/references";
        public const string TextDocumentSignatureHelp = "textDocument/signatureHelp";
        public const string TextDocumentTypeDefinition = "textDocument/typeDefinition";
        public const string ValidateExpression = "renvilia/validateExpression";
        public const string WorkspaceSymbol = "workspace/symbol";
    }
}
