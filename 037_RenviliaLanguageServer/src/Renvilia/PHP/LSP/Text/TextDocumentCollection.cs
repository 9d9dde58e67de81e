/*
 * Holds the open text documents keyed by client URI and raises opened, closed and changed events
 * as documents are added, removed or edited. When constructed with a server, it registers the
 * didOpen, didChange and didClose notification handlers. didOpen creates a document through the
 * factory and adds it, and didChange applies edits to a stored document and raises DocumentChanged
 * with snapshots from before and after. didClose removes and disposes the document. A rename is a
 * close followed by an add under the new URI, so subscribers see both events.
 */
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.Text.Snapshot;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;

namespace Renvilia.PHP.LSP.Text
{
    /// <summary>
    /// Provides indexed access to <see cref="TextDocument"/> instances. Raises corresponding events in response to
    /// lifetime events.
    /// </summary>
    [DefaultMemberAttribute("Item")]
    public class TextDocumentCollection : IDisposable
    {
        /// <summary>
        /// Concurrent map with concurrency level 1 and initial capacity 1; lookups depend on
        /// ClientUri equality.
        /// </summary>
        private readonly ConcurrentDictionary<ClientUri, TextDocument> _documents = new(1, 1);
        /// <summary>
        /// When no factory is given, DefaultTextDocumentFactory is used, which wraps each
        /// TextDocumentItem in a new TextDocument.
        /// </summary>
        private readonly ITextDocumentFactory _factory;

        /// <summary>
        /// Raised when a new document is opened on the server side
        /// and its source is provided to the server by the client.
        /// </summary>
        public event EventHandler<TextDocumentEventArgs>? DocumentOpened;

        /// <summary>
        /// Raised when an open document is closed by the server
        /// and no longer needs to be updated by the client.
        /// </summary>
        public event EventHandler<TextDocumentEventArgs>? DocumentClosed;

        /// <summary>
        /// Raised when a document is updated with one or more edits.
        /// </summary>
        public event EventHandler<TextDocumentEditEventArgs>? DocumentChanged;

        void IDisposable.Dispose()
        {
            // Clears the map without disposing the documents or raising DocumentClosed.
            _documents.Clear();
        }

        public TextDocument AddDocument(TextDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Assigning through the indexer replaces any document already stored under the same
            // URI without raising DocumentClosed for it; DocumentOpened fires for the new
            // document.
            _documents[document.Uri] = document;
            DocumentOpened?.Invoke(this, new TextDocumentEventArgs(document));
            return document;
        }

        public bool CloseDocument(ClientUri identifier) => CloseDocument(identifier, out _);

        public bool CloseDocument(ClientUri identifier, out TextDocument? document)
        {
            // Subscribers run before Dispose, so handlers can still read the closed document.
            if (_documents.TryRemove(identifier, out document))
            {
                DocumentClosed?.Invoke(this, new TextDocumentEventArgs(document));
                document.Dispose();
                return true;
            }

            return false;
        }

        public bool RenameDocument(ClientUri identifier, ClientUri newIdentifier)
        {
            // Returns false when both URIs are equal or nothing is open under the old URI.
            // Otherwise the same instance is removed, given the new URI and added back, raising
            // DocumentClosed and then DocumentOpened.
            if (identifier.Uri != newIdentifier.Uri && CloseDocument(identifier, out TextDocument? doc))
            {
                doc.Uri = newIdentifier;
                AddDocument(doc);
                return true;
            }

            return false;
        }

        public bool TryGetDocument(ClientUri identifier, [MaybeNullWhen(false), NotNullWhen(true)] out TextDocument? document)
        {
            return _documents.TryGetValue(identifier, out document);
        }

        /// <summary>
        /// Enumerating a ConcurrentDictionary does not throw on concurrent changes, so documents
        /// added or removed during the loop may or may not be visited.
        /// </summary>
        public void ForEachDocument(Action<TextDocument> action)
        {
            foreach (var item in _documents)
            {
                action(item.Value);
            }
        }

        public TextDocumentCollection(ITextDocumentFactory? factory = null)
        {
            _factory = factory ?? new DefaultTextDocumentFactory();
        }

        /// <summary>
        /// Also registers the three document notifications on the server; registering them again on
        /// the same server throws, because the method table rejects duplicate names.
        /// </summary>
        public TextDocumentCollection(CommonLanguageServer rpcServer, ITextDocumentFactory? factory = null)
            : this(factory)
        {
            HookRPC(rpcServer);
        }

        private void HookRPC(CommonLanguageServer rpcServer)
        {
            /*
             *  Respond to textDocument/didOpen, textDocument/didChange, and textDocument/didClose, 
             *  building and updating the TextDocumentCollection as needed.
             */

            rpcServer.RegisterNotification("textDocument/didOpen", CommonRpcContext.Reader.DidOpenTextDocumentParams,
                (DidOpenTextDocumentParams? args, CancellationToken cancellation) =>
                {
                    // Notifications without a document item are ignored.
                    if (args?.TextDocument is null) return;
                    
                    TextDocument document = _factory.Create(args.TextDocument);
                    AddDocument(document);
                });

            rpcServer.RegisterNotification("textDocument/didChange", CommonRpcContext.Reader.DidChangeTextDocumentParams,
                (DidChangeTextDocumentParams? args, CancellationToken cancellation) =>
                {
                    // An empty change list is ignored, so no event is raised for it.
                    if (args is null || args.ContentChanges.Length == 0) return;
                    
                    var identifier = (ClientUri)args.TextDocument.Uri;
                    // Changes for a URI that was never opened or is already closed are dropped.
                    if (TryGetDocument(identifier, out TextDocument? document))
                    {
                        // The snapshot is captured before applying the edits, so the event can
                        // carry both the old and the new text.
                        ITextSnap oldSnapshot = document.SourceSnapshot;

                        // The client version is passed as it is. Subscribers are notified only
                        // when ApplyChanges reports success.
                        if (document.ApplyChanges(args.TextDocument.Version, args.ContentChanges))
                        {
                            DocumentChanged?.Invoke(this, new TextDocumentEditEventArgs(document, oldSnapshot, document.SourceSnapshot));
                        }
                    }
                });

            rpcServer.RegisterNotification("textDocument/didClose", CommonRpcContext.Reader.DidCloseTextDocumentParams,
                (DidCloseTextDocumentParams args, CancellationToken cancellation) =>
                {
                    var identifier = (ClientUri)args.textDocument.Uri;
                    // Closing a URI that is not open does nothing, because CloseDocument only
                    // returns false.
                    CloseDocument(identifier);
                });
        }

        internal sealed class DefaultTextDocumentFactory : ITextDocumentFactory
        {
            public TextDocument Create(TextDocumentItem textDocumentItem)
            {
                return new TextDocument(textDocumentItem);
            }
        }
    }

    /// <summary>
    /// Carries the affected document and rejects null.
    /// </summary>
    public class TextDocumentEventArgs : EventArgs
    {
        public TextDocument Document { get; }

        public TextDocumentEventArgs(TextDocument document)
        {
            this.Document = document ?? throw new ArgumentNullException(nameof(document));
        }
    }

    /// <summary>
    /// Both snapshots are required, while Document is stored without a null check.
    /// </summary>
    public class TextDocumentEditEventArgs : EventArgs
    {
        public TextDocument Document { get; }
        public ITextSnap OldSnapshot { get; }
        public ITextSnap NewSnapshot { get; }

        public TextDocumentEditEventArgs(TextDocument document, ITextSnap oldSnapshot, ITextSnap newSnapshot)
        {
            this.Document = document;
            this.OldSnapshot = oldSnapshot ?? throw new ArgumentNullException(nameof(oldSnapshot));
            this.NewSnapshot = newSnapshot ?? throw new ArgumentNullException(nameof(newSnapshot));
        }
    }
}
