namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    /// <summary>
    /// JSON-RPC error codes the MCP server reports beyond the common ones.
    /// </summary>
    internal enum MCPErrorCode
    {
        /// <summary>
        /// <c>tools/call</c> named a tool the server does not have; MCP reports it as invalid params.
        /// </summary>
        ToolNotFound = -32602,
    }
}
