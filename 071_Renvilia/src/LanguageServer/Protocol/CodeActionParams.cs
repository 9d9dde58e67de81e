namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Params of quick fix action request
    /// </summary>
    class CodeActionParams
    {
        public TextDocumentIdentifier textDocument { get; set; }
        /// <summary>
        /// The editor range the requested actions apply to.
        /// </summary>
        public Range range { get; set; }
        public CodeActionContext context { get; set; }

    }

    /// <summary>
    /// Context carrying additional information.
    /// </summary>
    class CodeActionContext
    {
        public Diagnostic[] diagnostics { get; set; }

        /// <summary>
        /// Optional filter on the kinds of action the client wants; null means no filter.
        /// </summary>
        public string[] only { get; set; }
    }
}
