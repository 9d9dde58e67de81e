/*
 * Connects to a language server over a pair of streams using StreamJsonRpc and mirrors editor
 * document activity to it. The constructor registers handlers for messages the server sends and
 * then starts listening. HookTextDocuments subscribes to a TextDocumentManager, announces its
 * already-open documents, and from then on turns its open, change and close events into
 * textDocument notifications. Change events are sent in the form given by InitializeResult, so it
 * should be set before documents are hooked; while it is null, changes are not sent. Dispose
 * detaches from the document manager before disposing the JSON-RPC channel.
 */
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Shell.LanguageClient.Protocol;
using Range = Renvilia.VisualStudio.Shell.LanguageClient.Protocol.Range;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;
using System;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    /// <summary>
    /// Represents initialized connection with a language server.
    /// </summary>
    internal sealed class LanguageServerConnection : ILanguageServerConnection
    {
        private TextDocumentManager _documents;

        /// <summary>
        /// JSON-RPC Connection.
        /// </summary>
        public JsonRpc JsonRpc { get; }

        /// <summary>
        /// Result of initialization request.
        /// </summary>
        public InitializeResult InitializeResult { get; set; }

        /// <summary>
        /// Gets the name of the server.
        /// </summary>
        public string ServerName => InitializeResult?.serverInfo?.name;

        /// <summary>
        /// Set to <c>true</c> once the server has been initialized.
        /// </summary>
        public bool Initialized { get; set; } = false;

        /// <summary>
        /// Gets value indicating the server process has not exited yet.
        /// </summary>
        public bool IsAlive => JsonRpc != null && !JsonRpc.Completion.IsCompleted;

        /// <summary>
        /// Initializes the connection.
        /// </summary>
        /// <param name="readable"></param>
        /// <param name="writable"></param>
        public LanguageServerConnection(System.IO.Stream readable, System.IO.Stream writable)
        {
            // StreamJsonRpc takes the sending stream first and the receiving stream second, so
            // writable carries messages to the server and readable carries its replies.
            JsonRpc = new JsonRpc(writable, readable);

            #region Notifications

            // Local methods are registered before StartListening because StreamJsonRpc rejects new
            // registrations once listening has begun, and a message arriving earlier would find no
            // handler.
            JsonRpc.AddLocalRpcMethod("window/showMessage", (System.Action<string>)((message) => OutputWindow.StandardOutputPane.General().WriteLine($"[{DateTime.Now.ToShortTimeString()}] {message}")));
            JsonRpc.AddLocalRpcMethod("window/logMessage", (System.Action<string>)((message) => OutputWindow.StandardOutputPane.General().WriteLine($"[{DateTime.Now.ToShortTimeString()}] {message}")));
            // Telemetry events are accepted, so the server gets no method-not-found error, and
            // then ignored.
            JsonRpc.AddLocalRpcMethod("telemetry/event", (System.Action<string, string, string, string, string>)((@event, exception, message, stack, data) => { }));

            #endregion

            JsonRpc.StartListening();
        }

        void Notify_TextDocument_DidOpen(TextDocumentItem json)
        {
            if (json != null)
            {
                var param = new DidOpenTextDocumentParams { textDocument = json, };

                // The notification is not awaited; any send failure is not observed by the caller.
                JsonRpc.NotifyWithParameterObjectAsync("textDocument/didOpen", param).Forget();
            }
        }

        void Notify_TextDocument_DidClose(TextDocumentItem json)
        {
            if (json != null)
            {
                var param = new DidCloseTextDocumentParams { textDocument = json, };

                JsonRpc.NotifyWithParameterObjectAsync("textDocument/didClose", param).Forget();
            }
        }

        void Notify_TextDocument_DidChange(TextDocumentItem json, TextDocumentContentChangeEvent[] changes)
        {
            if (json != null)
            {
                var param = new DidChangeTextDocumentParams() { textDocument = json, contentChanges = changes };

                JsonRpc.NotifyWithParameterObjectAsync("textDocument/didChange", param).Forget();
            }
        }

        public void HookTextDocuments(TextDocumentManager documents)
        {
            // Detaching first means a second call moves the subscriptions to the new manager
            // instead of subscribing twice.
            UnhookTextDocuments();

            _documents = documents;

            // Documents that were already open when hooking are announced as opened so the server
            // knows about them before change events refer to them.
            foreach (var doc in _documents.TextDocuments)
            {
                Notify_TextDocument_DidOpen(doc.TryCreateTextDocument(true));
            }

            documents.DidOpen += Documents_DidOpen;
            documents.DidClose += Documents_DidClose;
            documents.DidChangeText += Documents_DidChangeText;
        }

        private void Documents_DidChangeText(object sender, TextDocumentManager.DidChangeTextEventArgs e)
        {
            // A null or missing sync kind, or None, falls to the default case and nothing is sent.
            switch (InitializeResult?.capabilities?.textDocumentSync?.change)
            {
                case TextDocumentSyncKind.Full:
                    {
                        // Full sync sends the whole document text as the single change.
                        var json = e.Document.TryCreateTextDocument(true);
                        Notify_TextDocument_DidChange(json,
                            json != null ? new TextDocumentContentChangeEvent[] { new TextDocumentContentChangeEvent { text = json.text } } : null);
                        break;
                    }
                case TextDocumentSyncKind.Incremental:
                    {
                        var change = e.Change;
                        // The range covers the replaced span in pre-edit coordinates, taken from
                        // the start and old-end positions; the new text replaces exactly that
                        // span.
                        var changeLine = new Range(new Position(change.iStartLine, change.iStartIndex), new Position(change.iOldEndLine, change.iOldEndIndex));

                        Notify_TextDocument_DidChange(e.Document.TryCreateTextDocument(false),
                            new TextDocumentContentChangeEvent[] { new TextDocumentContentChangeEvent { range = changeLine, text = e.NewText, rangeLength = change.iStartLine == change.iOldEndLine ? change.iOldEndIndex - change.iStartIndex : (int?)null } });
                        break;
                    }
                default:
                    // NONE
                    break;
            }
        }

        private void Documents_DidClose(object sender, TextDocumentManager.DidCloseEventArgs e)
        {
            Notify_TextDocument_DidClose(e.Document.TryCreateTextDocument(false));
        }

        private void Documents_DidOpen(object sender, TextDocumentManager.DidOpenEventArgs e)
        {
            Notify_TextDocument_DidOpen(e.Document.TryCreateTextDocument(true));
        }

        private void UnhookTextDocuments()
        {
            if (_documents != null)
            {
                _documents.DidOpen -= Documents_DidOpen;
                _documents.DidClose -= Documents_DidClose;
                _documents.DidChangeText -= Documents_DidChangeText;
                _documents = null;
            }
        }

        public void Dispose()
        {
            // Unhooking happens before disposing JsonRpc so that document events are no longer
            // routed to this connection once its channel is gone.
            UnhookTextDocuments();
            JsonRpc.Dispose();
        }
    }
}
