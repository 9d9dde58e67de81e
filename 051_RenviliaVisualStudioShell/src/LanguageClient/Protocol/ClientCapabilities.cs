/*
 * Data classes for the initialize exchange, with lowercase property names matching the protocol's
 * JSON field names. Defaults make a new sync options object advertise open/close notifications and
 * incremental change sync, and inlay hints advertise resolve support, unless overridden.
 */
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Shell.LanguageClient.Protocol
{
    public class InitializeParams
    {
        /// <summary>
        /// Nullable, so a process id can be left unset.
        /// </summary>
        public int? processId { get; set; }
        public Dictionary<string, object> initializationOptions { get; set; }
    }

    public class InitializeResult
    {
        /// <summary>
        /// Information about the server.
        /// </summary>
        public ServerInfo serverInfo { get; set; }

        public ServerCapabilities capabilities { get; set; }
    }

    public class ServerInfo
    {
        public string name { get; set; }
        public string version { get; set; }
    }

    /// <summary>
    /// Server capabilities serialized in LSP-like format.
    /// </summary>
    public class ServerCapabilities
    {
        public TextDocumentSyncOptions textDocumentSync { get; set; }

        public CodeLensOptions codeLensProvider { get; set; }

        public InlayHintOptions inlayHintProvider { get; set; }

        public class CodeLensOptions
        {
            /// <summary>
            /// Nullable, so it can stay unset, unlike the inlay hint flag that defaults to true.
            /// </summary>
            public bool? resolveProvider { get; set; }
        }
    }

    public class InlayHintOptions
    {
        public bool resolveProvider { get; set; } = true;
    }

    public class TextDocumentSyncOptions
    {
        public bool openClose { get; set; } = true;

        public TextDocumentSyncKind change { get; set; } = TextDocumentSyncKind.Incremental;
    }
}
