using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP.Threading;
using System;

namespace Renvilia.PHP.LanguageServer.MCP.Tools
{
    /// <summary>
    /// Contains an MCP tool factory.
    /// Defines the MCP tools available to the server.
    /// </summary>
    internal interface IMcpToolProvider
    {
        /// <summary>
        /// A host this tool belongs to.
        /// </summary>
        public IWorkspaceHost Host { get; }

        /// <summary>
        /// The DI container.
        /// </summary>
        public IServiceProvider Services { get; }
    }
}
