namespace Renvilia.PHP.Nodes.LanguageServer
{
    /// <summary>
    /// A language server to start for a content type.
    /// </summary>
    public interface ILanguageServerDefinition
    {
        string Name { get; }

        /// <summary>
        /// The content type the server handles.
        /// </summary>
        string ContentType { get; }

        string ExecutablePath { get; }

        string ExecutableArgs { get; }

        /// <summary>
        /// The LSP methods the server supports.
        /// </summary>
        string[] SupportedRequests { get; }
    }
}
