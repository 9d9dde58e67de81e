using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Provides access to the currently selected items in Visual Studio.
    /// </summary>
    public static class SelectionUtils
    {
        /// <summary>
        /// Returns information about the current selection in the IDE's main selection container.
        /// </summary>
        /// <param name="pIVsHierarchy">Points to the <see cref="IVsHierarchy"/> interface of the selection.</param>
        /// <param name="itemid">Returns the identifier of the item in the hierarchy that is currently selected.</param>
        /// <param name="pIVsMultiItemSelect">
        /// Points to the <see cref="IVsMultiItemSelect"/> interface of the selection that exports the <see cref="IVsMultiItemSelect"/> interface
        /// if the selection contains multiple items; otherwise, <c>null</c> if the selection contains just one item.
        /// </param>
        /// <returns>Returns the exit code.</returns>
        public static int GetCurrentSelectionInfo(out IVsHierarchy pIVsHierarchy, out uint itemid, out IVsMultiItemSelect pIVsMultiItemSelect)
        {
            // All out values are set before any early return, so callers see a nil selection
            // rather than stale values when the call fails.
            pIVsHierarchy = null;
            itemid = VSConstants.VSITEMID_NIL;
            pIVsMultiItemSelect = null;

            // If the selection service is unavailable, an HRESULT is returned instead of an
            // exception being thrown, so callers must check the result.
            var monitorSelection = Services.IVsMonitorSelection;
            if (monitorSelection == null)
            {
                return VSConstants.E_FAIL;
            }

            // The hierarchy and the selection container come back as raw COM pointers, each
            // holding a reference this method must release.
            int hr = monitorSelection.GetCurrentSelection(out var ppHier, out itemid, out pIVsMultiItemSelect, out var ppSC);
            if (hr < 0)
            {
                return hr;
            }

            // The selection container is not needed, so its reference is dropped at once to avoid
            // leaking it.
            if (ppSC != IntPtr.Zero)
            {
                Marshal.Release(ppSC);
            }

            if (ppHier != IntPtr.Zero)
            {
                // The runtime callable wrapper keeps its own reference, so the raw pointer can be
                // released right after the wrapper is made.
                pIVsHierarchy = Marshal.GetObjectForIUnknown(ppHier) as IVsHierarchy;
                Marshal.Release(ppHier);
            }

            // Success codes other than S_OK are passed through unchanged.
            return hr;
        }

        private static uint GetRunningDocumentCookie(string fullPath)
        {
            uint cookie = 0;

            var rdt = Services.VsRunningDocumentTable;
            if (rdt != null)
            {
                // Flags 0 asks for no lock, so no matching unlock is needed; only the
                // document-data pointer must be released. If the table service is unavailable, the
                // cookie stays 0.
                rdt.FindAndLockDocument(
                    0,  // rd_flags
                    fullPath,   // document to look for
                    out _, // ppHier
                    out _, // pitemid
                    out IntPtr punk, // ppunkDocData
                    out cookie // pdwCookie
                );

                if (punk != IntPtr.Zero)
                    Marshal.Release(punk);
            }

            return cookie;
        }

        /// <summary>
        /// Saves selected items.
        /// </summary>
        public static void SaveSelection(List<VsHierarchyItem> selectedItems)
        {
            // Only the first item's hierarchy is enumerated for open documents.
            if (selectedItems.Count == 0)
                return;

            // create enumerator of opened documents in the hierarchy
            var documentEnumerator = new OpenProjectDocumentEnum(selectedItems[0].Hierarchy);
            var dirtyDocs = documentEnumerator.GetDirtyDocuments();

            // there are no dirty documents within the selection
            if (dirtyDocs.Count == 0 || (dirtyDocs.Count == 1 && dirtyDocs[0].IsRootNode))
                return;

            var solution = Services.GetService<IVsSolution, SVsSolution>();

            foreach (VsHierarchyItem selectedItem in selectedItems)
            {
                if (selectedItem.IsFile)
                {
                    // we have selected an opened document
                    if (dirtyDocs.Contains(selectedItem))
                    {
                        // Removing the document here stops a later selected folder that contains
                        // it from saving it a second time.
                        dirtyDocs.Remove(selectedItem);

                        // save the document
                        var result = solution.SaveSolutionElement(0, selectedItem.Hierarchy, GetRunningDocumentCookie(selectedItem.FullPath));
                        // The first failed save throws and stops the loop: documents saved earlier
                        // stay saved, and the rest are not attempted.
                        if (ErrorHandler.Failed(result))
                            throw new COMException(string.Format(CultureInfo.CurrentCulture, Resources.Messages.ErrorSavingFile, selectedItem.FullPath), result);
                    }
                }
                else if (selectedItem.IsFolder)
                {
                    // The loop uses an index instead of foreach because entries are removed while
                    // iterating.
                    for (int i = 0; i < dirtyDocs.Count; i++)
                    {
                        var dirtyDoc = dirtyDocs[i];

                        // we have selected a folder containing opened documents
                        if (dirtyDocs[i].HasAncestor(selectedItem))
                        {
                            // After RemoveAt, the next entry shifts into slot i, so decrementing
                            // stops it from being skipped; removing index 2 of [a,b,c,d] moves d
                            // to index 2.
                            dirtyDocs.RemoveAt(i); i--;

                            // save the document
                            var result = solution.SaveSolutionElement(0, selectedItem.Hierarchy, GetRunningDocumentCookie(dirtyDoc.FullPath));

                            if (ErrorHandler.Failed(result))
                                throw new COMException(string.Format(CultureInfo.CurrentCulture, Resources.Messages.ErrorSavingFile, dirtyDoc.FullPath), result);
                        }
                    }
                }
            }

            // we've saved dirty documents within the selection.
        }
    }
}
