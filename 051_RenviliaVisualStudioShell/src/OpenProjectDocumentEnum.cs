/*
 * Walks the running document table and collects the items of one hierarchy whose document data
 * reports unsaved changes. Each cookie is looked up for its hierarchy, item id and document data
 * pointer; the hierarchy must be the very object given to the constructor, and the data must
 * expose IVsPersistDocData with a non-zero dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Enumerates the documents of one hierarchy that are open in the running document table.
    /// </summary>
    internal sealed class OpenProjectDocumentEnum
    {
        readonly IVsHierarchy _hierarchy;

        public OpenProjectDocumentEnum(IVsHierarchy hierarchy)
        {
            _hierarchy = hierarchy ?? throw new ArgumentNullException(nameof(hierarchy));
        }

        /// <summary>
        /// Gets the open documents of the hierarchy with unsaved changes.
        /// </summary>
        public List<VsHierarchyItem> GetDirtyDocuments()
        {
            var result = new List<VsHierarchyItem>();

            var rdt = Services.VsRunningDocumentTable;
            // Without the table or its enumerator the result is an empty list, not null.
            if (rdt == null || ErrorHandler.Failed(rdt.GetRunningDocumentsEnum(out var documents)) || documents == null)
            {
                return result;
            }

            var cookies = new uint[1];
            // Cookies are fetched one at a time; the loop ends when Next returns anything but S_OK
            // or yields no cookie.
            while (documents.Next(1, cookies, out var fetched) == VSConstants.S_OK && fetched == 1)
            {
                // A cookie whose info cannot be read is skipped.
                if (ErrorHandler.Failed(rdt.GetDocumentInfo(cookies[0], out _, out _, out _, out _, out var hierarchy, out var itemid, out var docData)))
                {
                    continue;
                }

                try
                {
                    if (hierarchy != null && ReferenceEquals(hierarchy, _hierarchy) &&
                        docData != IntPtr.Zero && Marshal.GetObjectForIUnknown(docData) is IVsPersistDocData persist &&
                        ErrorHandler.Succeeded(persist.IsDocDataDirty(out var dirty)) && dirty != 0)
                    {
                        result.Add(new VsHierarchyItem(itemid, hierarchy));
                    }
                }
                finally
                {
                    // The document data pointer is released on every path, matched or not, even
                    // when the dirty check throws.
                    if (docData != IntPtr.Zero)
                    {
                        Marshal.Release(docData);
                    }
                }
            }

            return result;
        }
    }
}
