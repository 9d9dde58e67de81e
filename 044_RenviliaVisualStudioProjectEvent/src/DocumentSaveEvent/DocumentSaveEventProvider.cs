/*
 * Turns Visual Studio running-document-table save notifications into batched OnDocumentsSaved
 * calls. CreateEvents registers this object for those notifications and hands it to a new
 * DocumentSaveEvent. Each save adds the document's path to a pending set and restarts a one-shot
 * one-second timer. When the timer fires, the set is swapped for an empty one and raised as one
 * batch. Dispose unregisters and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace Renvilia.VisualStudio.ProjectEvents.DocumentSaveEvent
{
    [Export(typeof(IProjectEventsProvider))]
    internal class DocumentSaveEventProvider : IProjectEventsProvider, IVsRunningDocTableEvents3, IDisposable
    {
        #region VS Interfaces

        IVsRunningDocumentTable VsRunningDocumentTable => Services.VsRunningDocumentTable;

        #endregion

        #region VSRunningDocumentTableEvents

        /// <summary>
        /// Zero means not registered; the cookie from AdviseRunningDocTableEvents is what
        /// UnadviseRunningDocTableEvents needs.
        /// </summary>
        private uint _runningDocumentTableEventCookie = 0;

        #endregion

        readonly Timer _timer;

        /// <summary>
        /// A public delegate field rather than an event; DocumentSaveEvent instances attach and
        /// detach through it.
        /// </summary>
        public EventHandler<DocumentsSavedEventArgs> OnDocumentsSaved;

        /// <summary>
        /// Case-insensitive, so saving the same path twice within one batch reports it once.
        /// </summary>
        HashSet<string> _savedDocuments = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        public DocumentSaveEventProvider()
        {
            // Created with infinite due time and period, the timer stays idle until OnAfterSave
            // calls Change, and then it fires once per Change.
            _timer = new Timer(
                (obj) =>
            {
                var provider = (DocumentSaveEventProvider)obj;
                // Interlocked.Exchange hands the collected set to this callback and gives
                // OnAfterSave a fresh set for later saves.
                var docs = Interlocked.Exchange(ref provider._savedDocuments, new HashSet<string>(StringComparer.InvariantCultureIgnoreCase));
                if (docs != null && docs.Count != 0)
                {
                    GuardedOperations.RaiseEvent(this, provider.OnDocumentsSaved, new DocumentsSavedEventArgs(docs));
                }
            },
                state: this,
                dueTime: Timeout.InfiniteTimeSpan,
                period: Timeout.InfiniteTimeSpan);
        }

        private void AdviseEvents()
        {
            if (_runningDocumentTableEventCookie == 0)
            {
                // ThrowOnFailure turns a failing HRESULT into an exception.
                ErrorHandler.ThrowOnFailure(VsRunningDocumentTable.AdviseRunningDocTableEvents(this, out _runningDocumentTableEventCookie));
            }
        }

        private void UnadviseEvents()
        {
            if (_runningDocumentTableEventCookie != 0)
            {
                ErrorHandler.ThrowOnFailure(VsRunningDocumentTable.UnadviseRunningDocTableEvents(_runningDocumentTableEventCookie));
                _runningDocumentTableEventCookie = 0;
            }
        }

        private void OnAfterSave(string mkDoc)
        {
            // Saves are ignored while no handler is attached, and empty paths are dropped.
            if (string.IsNullOrEmpty(mkDoc) || this.OnDocumentsSaved == null)
            {
                return;
            }
            
            // collect document path, fire 1 second after saving

            _savedDocuments.Add(mkDoc);
            // Each save pushes the firing time to one second from now, so saves at 0 s, 0.6 s and
            // 1.2 s produce one batch at about 2.2 s.
            _timer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }

        #region IProjectEventsProvider

        public IEnumerable<IProjectEvent> CreateEvents(IProjectEventsController controller)
        {
            // The cookie guard means registration happens once, however many controllers ask for
            // events.
            AdviseEvents();

            yield return new DocumentSaveEvent(controller, this);
        }

        #endregion

        #region IDisposable

        void IDisposable.Dispose()
        {
            UnadviseEvents();
            _timer.Dispose();
        }

        #endregion

        #region IVsRunningDocTableEvents3

        /// <summary>
        /// Of the IVsRunningDocTableEvents3 callbacks, only OnAfterSave does work; the rest just
        /// report S_OK.
        /// </summary>
        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterSave(uint docCookie)
        {
            IntPtr docDataPtr = IntPtr.Zero;

            try
            {
                if (ErrorHandler.Succeeded(VsRunningDocumentTable.GetDocumentInfo(docCookie, out uint flags, out uint readLocks, out uint editLocks, out string docpath, out var hierarchy, out uint itemid, out docDataPtr)))
                {
                    OnAfterSave(docpath);
                }
            }
            finally
            {
                // GetDocumentInfo returns the document data with a reference owned by the caller;
                // the finally block releases it even if handling the path throws.
                if (docDataPtr != IntPtr.Zero) System.Runtime.InteropServices.Marshal.Release(docDataPtr);
            }

            return VSConstants.S_OK;
        }

        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterAttributeChangeEx(uint docCookie, uint grfAttribs, IVsHierarchy pHierOld, uint itemidOld, string pszMkDocumentOld, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeSave(uint docCookie)
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
