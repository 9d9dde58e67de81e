/*
 * A peek result for a position in a PHP file, which keeps that document open and locked in the
 * running document table while the result exists. The constructor works through the UI thread
 * object. It reuses an open document found by FindAndLockDocumentFixed, or else creates an editor
 * instance from the PHP editor factory, registers and locks it, and loads it from disk. A file
 * outside every project is placed in the external files project first. The persistent span is
 * built on the document buffer when one was obtained and on the file path otherwise. Dispose
 * raises Disposed, releases the lock through the stored cookie and disposes the display info and
 * span.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Immutable;
using PHP.VisualStudio.Language.Navigation.Editor;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using IOLE = Microsoft.VisualStudio.OLE.Interop;

namespace PHP.VisualStudio.Language.Navigation.Peek
{
    internal class PhpDocumentPeekResult : IDocumentPeekResult
    {
        /// <summary>
        /// The line and column are used both for the span and for NavigateTo.
        /// </summary>
        int _line;

        int _col;

        /// <summary>
        /// Cookie of the lock held in the document table; 0 means no lock is held, which
        /// ReleaseDocumentLock relies on.
        /// </summary>
        uint _lockCookie;
        /// <summary>
        /// The same flags that took the lock must be passed to release it.
        /// </summary>
        _VSRDTFLAGS _lockType;

        IPersistentSpan _span;

        /// <summary>
        /// This GUID selects the editor factory, is passed to CreateEditorInstance's factory lookup
        /// and is reported as DesiredEditorGuid.
        /// </summary>
        static Guid PeekedEditor => PHP.VisualStudio.Language.Immutable.Constants.EditorFactoryGuid;

        public string FilePath
        {
            get;
            private set;
        }

        public IPeekResultDisplayInfo DisplayInfo
        {
            get;
            private set;
        }

        public bool IsReadOnly
        {
            get;
            private set;
        }

        /// <summary>
        /// Checked against disk on every read.
        /// </summary>
        public bool CanNavigateTo => File.Exists(FilePath);

        /// <summary>
        /// The factory is fetched from the shell for the PHP editor GUID and the code view each
        /// time this property is read; nothing is cached.
        /// </summary>
        IVsEditorFactory PhpEditorFactory
        {
            get
            {
                var shellOpenDocument = Services.GetService<IVsUIShellOpenDocument, SVsUIShellOpenDocument>();
                Guid editorGuid = PeekedEditor;
                Guid logicalView = VSConstants.LOGVIEWID.Code_guid;
                shellOpenDocument.GetStandardEditorFactory(0u, ref editorGuid, null, ref logicalView, out var _, out var pEditorFactory);
                return pEditorFactory;
            }
        }

        //Construction and Destruction
        #region Construction and Destruction

        public PhpDocumentPeekResult(IPeekResultDisplayInfo displayInfo, string filePath, int line, int col, bool isReadOnly)
        {
            // A null display info or a blank path throws before any document is opened or locked.
            ExceptionUtils.ThrowIfNull(displayInfo, "displayInfo");
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("empty", "filePath");
            }

            this.FilePath = filePath;
            this.DisplayInfo = displayInfo;
            this.IsReadOnly = isReadOnly;
            _line = line;
            _col = col;

            // Opening, locking and span creation run inside the delegate handed to the UI thread
            // object's Invoke.
            Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(new Action(() =>
            {
                var factory = EditorParts.ComponentModel.GetService<IPersistentSpanFactory>();

                var vsLines = OpenDocument();
                if (vsLines != null)
                {
                    var buf = EditorParts.EditorAdaptersFactoryService.GetDocumentBuffer(vsLines);
                    // A span built on the buffer snapshot is a zero-length span at the stored line
                    // and column that tracks later edits.
                    _span = factory.Create(buf.CurrentSnapshot, _line, _col, _line, _col, SpanTrackingMode.EdgeExclusive);
                }
                else
                {
                    // Without text lines, the span refers to the file path, so no loaded buffer is
                    // needed.
                    _span = factory.Create(this.FilePath, _line, _col, _line, _col, SpanTrackingMode.EdgeExclusive);
                }
            }));
        }

        /// <summary>
        /// Returns locked text lines, or null with no lock left held.
        /// </summary>
        IVsTextLines OpenDocument()
        {
            var rdt = Services.VsRunningDocumentTable;
            var shellOpenDocument = Services.GetService<IVsUIShellOpenDocument, SVsUIShellOpenDocument>();

            // Read-only results take a read lock; all others take an edit lock.
            _lockType = this.IsReadOnly ? _VSRDTFLAGS.RDT_ReadLock : _VSRDTFLAGS.RDT_EditLock;

            // A document already in the table is reused, and its lock cookie is written straight
            // into _lockCookie.
            var docLocked = DocumentOpeningServiceFixed.FindAndLockDocumentFixed(rdt, FilePath, _lockType, out _lockCookie);

            // Opened document takes owner ship, we don't need to load it
            if (docLocked == null)
            {
                IntPtr docDataPtr = IntPtr.Zero;
                IntPtr editorPtr = IntPtr.Zero;
                object editorObj = null;
                try
                {
                    string caption;
                    Guid cmdUI;
                    int result;
                    // CEF_OPENFILE asks the factory to open FilePath, and uint.MaxValue is the nil
                    // item id.
                    PhpEditorFactory.CreateEditorInstance(
                        (uint)__VSCREATEEDITORFLAGS.CEF_OPENFILE,
                        FilePath,
                        null,
                        null,
                        uint.MaxValue,
                        IntPtr.Zero,
                        out docDataPtr,
                        out editorPtr,
                        out caption,
                        out cmdUI,
                        out result);

                    if (editorPtr != IntPtr.Zero)
                    {
                        // The runtime wrapper keeps its own reference, so both raw pointers can be
                        // released in the finally block.
                        editorObj = Marshal.GetObjectForIUnknown(editorPtr);
                    }
                }
                catch
                {
                    // Do not show anything
                }
                finally
                {
                    // The pointers are released whether or not creation threw, balancing the
                    // references returned through the out parameters.
                    if (docDataPtr != IntPtr.Zero)
                    {
                        Marshal.Release(docDataPtr);
                    }
                    if (editorPtr != IntPtr.Zero)
                    {
                        Marshal.Release(editorPtr);
                    }
                }

                if (editorObj != null)
                {
                    // The editor object is registered as the document's data under the lock. It is
                    // kept only if it is text lines that also load from FilePath; LoadDocData
                    // succeeds when it returns zero or more.
                    if (ErrorHandler.Succeeded(TakeDocumentLock(shellOpenDocument, rdt, FilePath, editorObj, _lockType, out _lockCookie)))
                    {
                        IVsTextLines vsTextLines = editorObj as IVsTextLines;
                        if (vsTextLines != null)
                        {
                            IVsPersistDocData vsPersistDocData = editorObj as IVsPersistDocData;
                            if (vsPersistDocData != null && vsPersistDocData.LoadDocData(FilePath) >= 0)
                            {
                                docLocked = vsTextLines;
                            }
                        }
                    }
                }
            }

            // This covers both failures: no lock was taken, or a lock was taken for an object that
            // did not become loaded text lines.
            if (docLocked == null)
            {
                // Ensure we release the lock if we're leaving without an editor                
                ReleaseDocumentLock();
            }
            else
            {
                InitializeLanguageService(docLocked);
            }

            return docLocked;
        }

        private void InitializeLanguageService(IVsTextLines textLines)
        {
        }

        /// <summary>
        /// Convenience method to take a document lock and allow a user control how long the document lock will last.
        /// The lock can be removed at anytime by calling FREE on <paramref name="docLockCookie"/>
        /// </summary>
        /// <param name="fileName">Full path to file</param>
        /// <param name="docData"></param>
        /// <param name="lockType"></param>
        /// <param name="docLockCookie">To release the lock call <see cref="IVsRunningDocumentTable.UnlockDocument"/> on <paramref name="rdt"/> with <paramref name="lockType"/></param>
        /// <returns>One of the variations of <see cref="VSConstants"/> the most likely of which would be S_OK.</returns>        
        private static int TakeDocumentLock(IVsUIShellOpenDocument shellOpenDocument, IVsRunningDocumentTable rdt, string fileName, object docData, _VSRDTFLAGS lockType, out uint docLockCookie)
        {
            // The cookie stays 0 unless RegisterAndLockDocument sets it.
            docLockCookie = 0;

            // Registration needs a hierarchy and item id, so a file that cannot be placed in any
            // project fails with E_FAIL.
            if (ErrorHandler.Failed(EnsureFileInAProject(
                shellOpenDocument, fileName,
                out IVsUIHierarchy hierarchy,
                out uint itemId)))
            {
                return VSConstants.E_FAIL;
            }

            // GetIUnknownForObject adds a reference, which the finally block releases after
            // registration.
            IntPtr docDataHandle = Marshal.GetIUnknownForObject(docData);
            try
            {
                return rdt.RegisterAndLockDocument(
                    (uint)lockType,
                    fileName,
                    (IVsHierarchy)hierarchy,
                    itemId,
                    docDataHandle,
                    out docLockCookie);
            }
            finally
            {
                Marshal.Release(docDataHandle);
            }
        }

        /// <summary>
        /// Finds the hierarchy and item id that own fileName. A file in no project is added to the
        /// external files project as a placeholder, and that project's hierarchy and parsed item id
        /// are returned instead.
        /// </summary>
        private static int EnsureFileInAProject(
            IVsUIShellOpenDocument shellOpenDocument,
            string fileName,
            out IVsUIHierarchy hierarchy,
            out uint itemId)
        {
            int pDocInAProject = 0;
            // The cast throws InvalidCastException if the service does not implement
            // IVsUIShellOpenDocument4.
            var osd4 = (IVsUIShellOpenDocument4)shellOpenDocument;

            IVsUIHierarchy tempHierarchy = null;
            uint tempItemId = 0;
            // CallWithCOMConvention turns an exception from the call into a failing HRESULT, and
            // false asks it not to report the error.
            if (ErrorHandler.Failed(ErrorHandler.CallWithCOMConvention(() =>
                    {
                        pDocInAProject = osd4.IsDocumentInAProject2(
                            fileName, true,
                            out tempHierarchy,
                            out tempItemId,
                            out IOLE.IServiceProvider _);
                    }, false)))
            {
                hierarchy = tempHierarchy;
                itemId = tempItemId;
                return VSConstants.E_FAIL;
            }

            hierarchy = tempHierarchy;
            itemId = tempItemId;
            // A zero result means the file belongs to no open project.
            if (pDocInAProject == 0)
            {
                //Just pass the file to the external files collection
                IVsExternalFilesManager filesManager = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(SVsExternalFilesManager)) as IVsExternalFilesManager;
                if (filesManager == null)
                {
                    return VSConstants.E_FAIL;
                }
                // The file is added as a placeholder document, with no document data or editor
                // pointers.
                var flags = _VSRDTFLAGS.RDT_PlaceHolderDoc;
                Guid empty = Guid.Empty;
                if (ErrorHandler.Failed(
                        filesManager.AddDocument((uint)flags, fileName, IntPtr.Zero, IntPtr.Zero, ref empty, null, ref empty, null, null, out _, out _)))
                {
                    return VSConstants.E_FAIL;
                }

                //We want to pass back the externalFiles item
                if (ErrorHandler.Failed(filesManager.GetExternalFilesProject(out var project)) || project == null ||
                    ((hierarchy = project as IVsUIHierarchy) == null) ||
                    ErrorHandler.Failed(hierarchy.ParseCanonicalName(fileName, out itemId)))
                {
                    return VSConstants.E_FAIL;
                }
            }
            return VSConstants.S_OK;
        }

        private static void DisableDocumentSaving(string filePath)
        {
            var rdt = Services.VsRunningDocumentTable;
            // RDT_NoLock looks the document up without taking a lock, so there is no cookie lock
            // to release later.
            if (rdt != null &&
                ErrorHandler.Succeeded(rdt.FindAndLockDocument(
                    (uint)_VSRDTFLAGS.RDT_NoLock, filePath,
                    out IVsHierarchy _,
                    out uint itemId,
                    out IntPtr docData,
                    out uint cookie)) &&
                docData != IntPtr.Zero)
            {
                // Only the reference to the document data is released; the cookie is still valid
                // for changing flags.
                Marshal.Release(docData);
                // The final argument 1 sets the given flags rather than clearing them.
                rdt.ModifyDocumentFlags(cookie,
                    (uint)_VSRDTFLAGS.RDT_DontSave | (uint)_VSRDTFLAGS.RDT_NonCreatable,
                    1);
            }
        }

        /// <summary>
        /// Both NavigateTo overloads ignore their argument and open the file provisionally at the
        /// stored position.
        /// </summary>
        public void NavigateTo(IPeekResultScrollState scrollState)
        {
            ShellUtils.OpenDocumentAsProvisional(FilePath, _line, _col);
        }

        public void NavigateTo(object data)
        {
            ShellUtils.OpenDocumentAsProvisional(FilePath, _line, _col);
        }

        /// <summary>
        /// Subscribers are notified first, then the lock is released, then the display info and
        /// span are disposed.
        /// </summary>
        public void Dispose()
        {
            Disposed?.Invoke(this, EventArgs.Empty);

            ReleaseDocumentLock();

            DisplayInfo.Dispose();

            this._span.Dispose();
        }

        private void ReleaseDocumentLock()
        {
            // A zero cookie means nothing to unlock, and resetting it makes repeated calls do
            // nothing.
            if (_lockCookie > 0)
            {
                Services.VsRunningDocumentTable.UnlockDocument((uint)_lockType, _lockCookie);
                _lockCookie = 0;
            }
        }

        #endregion

        //IPeekResult
        #region IPeekResult

        /// <summary>
        /// Raised when the result is disposed.
        /// </summary>
        public event EventHandler Disposed;

        public Action<IPeekResult, object, object> PostNavigationCallback => null;

        /// <summary>
        /// The same zero-length span serves as the identifying position, the span and the
        /// identifying span.
        /// </summary>
        public IPersistentSpan IdentifyingPosition => _span;

        public IPersistentSpan Span => _span;

        public Guid DesiredEditorGuid => PeekedEditor;

        public IPersistentSpan IdentifyingSpan => _span;

        public IPeekResultDisplayInfo2 DisplayInfo2 => null;
        public ImageMoniker Image => default(ImageMoniker);
        #endregion
    }
}
