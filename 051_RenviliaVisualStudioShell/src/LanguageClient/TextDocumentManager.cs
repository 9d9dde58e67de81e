using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using IVsWindowFrame = Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.VisualStudio.Shell.LanguageClient.Protocol;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    /// <summary>
    /// Ensures explicit open and close events for each text document in the running document table.
    /// </summary>
    internal class TextDocumentManager : IVsRunningDocTableEvents, IDisposable
    {
        /// <summary>
        /// Holds the collection of actively opened text documents.
        /// </summary>
        readonly ConcurrentDictionary<uint, TextDocumentState> _documents = new ConcurrentDictionary<uint, TextDocumentState>();

        /// <summary>
        /// Gets the collection of currently opened text documents.
        /// </summary>
        public IEnumerable<TextDocumentState> TextDocuments => _documents.Values;

        /// <summary>
        /// Raised when a tracked document is opened.
        /// </summary>
        public event EventHandler<DidOpenEventArgs> DidOpen;

        /// <summary>
        /// Raised when a tracked document is closed.
        /// </summary>
        public event EventHandler<DidCloseEventArgs> DidClose;

        /// <summary>
        /// Raised when the text content of a tracked document is changed.
        /// </summary>
        public event EventHandler<DidChangeTextEventArgs> DidChangeText;

        /// <summary>
        /// Creates a <see cref="TextDocumentManager"/>.
        /// </summary>
        public TextDocumentManager(IVsRunningDocumentTable rdt)
        {
            // The table is kept so Dispose can unadvise and TryAddDocument can query document
            // info; a null table leaves the manager empty and unadvised.
            _rdt = rdt;
            EditorAdaptersFactoryService = Services.ComponentModel.GetService<IVsEditorAdaptersFactoryService>();

            if (rdt != null)
            {
                // intialize by scanning the rdt
                if (ErrorHandler.Succeeded(rdt.GetRunningDocumentsEnum(out var iter)))
                {
                    // Next fetches one cookie per call into this one-slot array; the loop stops on
                    // the first result other than S_OK, including S_FALSE at the end.
                    var fetched = new uint[1];
                    ErrorHandler.ThrowOnFailure(iter.Reset());
                    while (iter.Next(1, fetched, out var fetchedx) == VSConstants.S_OK)
                    {
                        // store cookie
                        TryAddDocument(fetched[0]);
                    }
                }

                // advise events
                ErrorHandler.ThrowOnFailure(rdt.AdviseRunningDocTableEvents(this, out _events_cookie));
            }
        }

        /// <summary>
        /// Looks up the document data for an RDT cookie and starts tracking it if it is a text
        /// buffer with a moniker; cookies already tracked are skipped, so repeated window-show
        /// events raise DidOpen once.
        /// </summary>
        void TryAddDocument(uint cookie)
        {
            if (_documents.ContainsKey(cookie))
            {
                return; // already tracked
            }

            // required information
            ErrorHandler.ThrowOnFailure(_rdt.GetDocumentInfo(
                docCookie: cookie,
                pgrfRDTFlags: out _,
                pdwReadLocks: out _,
                pdwEditLocks: out _,
                pbstrMkDocument: out var document_moniker,
                ppHier: out var hier,
                pitemid: out var itemid,
                ppunkDocData: out var pp_unk_data
            ));

            // GetDocumentInfo hands back an AddRef'd IUnknown, so it is released here after the
            // managed wrapper is obtained; a zero pointer means no document data is loaded yet.
            if (pp_unk_data != IntPtr.Zero)
            {
                TryAddDocument(cookie, Marshal.GetObjectForIUnknown(pp_unk_data) as IVsTextLines, document_moniker);
                Marshal.Release(pp_unk_data);
            }
        }

        /// <summary>
        /// Only buffers that are IVsTextLines and have a non-empty moniker are tracked; returns
        /// false for anything else without raising events.
        /// </summary>
        bool TryAddDocument(uint cookie, IVsTextLines buffer, string fname)
        {
            if (buffer != null && !string.IsNullOrEmpty(fname)) // we're not interested in other files than those having actual MKDocument
            {
                // Removing first raises DidClose and unadvises any previous state for this cookie,
                // so listeners never see two opens without a close in between.
                TryRemove(cookie); // just to be sure it's not there

                var document = _documents[cookie] = new TextDocumentState(this, buffer, fname);
                DidOpen?.Invoke(this, new DidOpenEventArgs { Document = document });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raises DidClose before disposing, so handlers can still read the document while its
        /// change advise is live.
        /// </summary>
        bool TryRemove(uint cookie)
        {
            if (_documents.TryRemove(cookie, out var document))
            {
                DidClose?.Invoke(this, new DidCloseEventArgs { Document = document });
                document.Dispose();
                return true;
            }

            return false;
        }

        #region IVsRunningDocTableEvents

        /// <summary>
        /// The <see cref="IVsEditorAdaptersFactoryService"/> responsible for wrapping instances of <see cref="IVsTextBuffer"/> into <see cref="ITextBuffer"/>.
        /// </summary>
        IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; }

        // The cookie the RDT provides as for events advise
        uint _events_cookie;
        IVsRunningDocumentTable _rdt;

        int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
            => VSConstants.S_OK;

        /// <summary>
        /// Tracking ends only when both the edit and read lock counts reach zero; earlier unlocks
        /// keep the document.
        /// </summary>
        int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            if (dwEditLocksRemaining == 0 && dwReadLocksRemaining == 0)
            {
                TryRemove(docCookie);
            }

            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
            => VSConstants.S_OK;

        int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
            => VSConstants.S_OK;

        /// <summary>
        /// Documents opened after construction are picked up here, the first time a window for them
        /// is shown; the earlier cookie check makes repeated calls harmless.
        /// </summary>
        int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            TryAddDocument(docCookie);
            return VSConstants.S_OK;
        }

        int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
            => VSConstants.S_OK;

        #endregion

        /// <summary>
        /// Disposing tracked documents here raises no DidClose; listeners are not told about
        /// documents still open at shutdown.
        /// </summary>
        public void Dispose()
        {
            // A zero cookie means events were never advised or were already unadvised, so calling
            // Dispose twice does not unadvise twice.
            if (_events_cookie != 0 && _rdt != null)
            {
                _rdt.UnadviseRunningDocTableEvents(_events_cookie);
                _events_cookie = 0;
            }

            foreach (var doc in _documents)
            {
                doc.Value.Dispose();
            }
            _documents.Clear();

            _rdt = null;
        }

        /// <summary>
        /// Arguments to <see cref="TextDocumentManager.DidOpen"/> event.
        /// </summary>
        public class DidOpenEventArgs : EventArgs
        {
            /// <summary>
            /// The document.
            /// </summary>
            public TextDocumentState Document { get; set; }
        }

        /// <summary>
        /// Arguments to <see cref="TextDocumentManager.DidClose"/> event.
        /// </summary>
        public class DidCloseEventArgs : EventArgs
        {
            /// <summary>
            /// The previously tracked document.
            /// </summary>
            public TextDocumentState Document { get; set; }
        }

        /// <summary>
        /// Arguments to <see cref="TextDocumentManager.DidChangeText"/> event.
        /// </summary>
        public class DidChangeTextEventArgs : EventArgs
        {
            /// <summary>
            /// The document.
            /// </summary>
            public TextDocumentState Document { get; set; }

            /// <summary>
            /// Changes information.
            /// </summary>
            public TextLineChange Change { get; set; }

            /// <summary>
            /// New changed text in affected area.
            /// </summary>
            public string NewText { get; set; }
        }

        /// <summary>
        /// Helper layer on top of <see cref="IVsTextLines"/>.
        /// </summary>
        public class TextDocumentState : IVsTextLinesEvents, IDisposable
        {
            /// <summary>
            /// Handle to a connection point. Used to track text changes.
            /// </summary>
            IConnectionPoint _connectionPoint;

            /// <summary>
            /// Number that can be used to track text changes. See <see cref="_connectionPoint"/>.
            /// </summary>
            uint _connectionCookie;

            public IVsTextLines Buffer { get; }

            public string Uri { get; }

            public TextDocumentManager Manager { get; }

            public TextDocumentState(TextDocumentManager manager, IVsTextLines buffer, string fileName)
            {
                Manager = manager ?? throw new ArgumentNullException(nameof(manager));
                Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
                Uri = new UriBuilder() { Scheme = System.Uri.UriSchemeFile, Host = string.Empty, Path = fileName }.Uri.AbsoluteUri;


                // advise on text changes
                if (buffer is IConnectionPointContainer cnxcontainer)
                {
                    var guid = typeof(IVsTextLinesEvents).GUID;
                    cnxcontainer.FindConnectionPoint(ref guid, out _connectionPoint);
                    _connectionPoint.Advise(this, out _connectionCookie);
                }
            }

            /// <summary>
            /// Unadvises text change events; safe to call more than once because the cookie and
            /// connection point are cleared.
            /// </summary>
            public void Dispose()
            {
                if (_connectionPoint != null && _connectionCookie != 0)
                {
                    _connectionPoint.Unadvise(_connectionCookie);
                }

                _connectionCookie = 0;
                _connectionPoint = null;
            }

            /// <summary>
            /// Attempts to create <see cref="Protocol.TextDocumentItem"/>.
            /// </summary>
            /// <param name="withText">Whether to include the text in returned object.</param>
            public Protocol.TextDocumentItem TryCreateTextDocument(bool withText)
            {
                // Returns null when the IVsTextLines has no editor data buffer; the version is the
                // current snapshot's version number.
                var buffer = Manager.EditorAdaptersFactoryService.GetDataBuffer(Buffer);
                if (buffer != null)
                {
                    return new Shell.LanguageClient.Protocol.TextDocumentItem
                    {
                        languageId = buffer.ContentType?.DisplayName,
                        uri = Uri,
                        version = buffer.CurrentSnapshot.Version.VersionNumber,
                        text = withText ? buffer.CurrentSnapshot.GetText() : null
                    };
                }

                return null;
            }

            #region IVsTextLinesEvents

            /// <summary>
            /// Raises one DidChangeText per entry, in array order; the text is read from the buffer
            /// after the edit, using the new end line and index, and null becomes an empty string.
            /// </summary>
            public void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
            {
                // With no subscriber the buffer is not read at all.
                if (pTextLineChange != null && Manager.DidChangeText != null)
                {
                    for (int i = 0; i < pTextLineChange.Length; i++)
                    {
                        var change = pTextLineChange[i];
                        
                        // get new text in affected area
                        Buffer.GetLineText(change.iStartLine, change.iStartIndex, change.iNewEndLine, change.iNewEndIndex, out var text);

                        Manager.DidChangeText?.Invoke(Manager, new DidChangeTextEventArgs
                        {
                            Document = this,
                            Change = change,
                            NewText = text ?? string.Empty,
                        });
                    }
                }
            }

            public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
            {
            }
            
            #endregion
        }
    }
}
