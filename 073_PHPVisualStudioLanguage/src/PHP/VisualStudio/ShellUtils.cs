/*
 * Thin helpers over Visual Studio shell services. They find the hierarchy and item ID behind a
 * project, a file name or a text view, and open documents, optionally as provisional preview tabs.
 * They also write to the General output pane, read a language's editor preferences and query a
 * language service for IVsLanguageInfo. Several simply delegate to the Renvilia.VisualStudio.Shell
 * helpers.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IServiceProvider = System.IServiceProvider;

namespace PHP.VisualStudio
{
    internal static class ShellUtils
    {
        /// <summary>
        /// The UI thread of the IDE.
        /// </summary>
        public static Microsoft.VisualStudioTools.UIThreadBase GetUIThread() => Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread();

        public static IVsHierarchy GetIVsHierarchy(IVsSolution solution, EnvDTE.Project project)
        {
            // Looks the project up by its full name; the returned HRESULT is ignored, so the
            // result can be null.
            solution.GetProjectOfUniqueName(project.FullName, out var ivshierarchy);
            return ivshierarchy;
        }

        internal static IVsTextView OpenDocument(IServiceProvider provider, string fullPath, int line = -1, int col = -1)
        {
            return Renvilia.VisualStudio.Shell.DocumentUtils.OpenDocument(provider, fullPath, line, col);
        }

        internal static IVsTextView OpenDocumentAsProvisional(string fullPath, int line, int col)
        {
            // Documents opened inside this scope open provisionally, as a preview tab opened for
            // navigation; the using block ends the scope right after the open call.
            using (new Microsoft.VisualStudio.Shell.NewDocumentStateScope(__VSNEWDOCUMENTSTATE.NDS_Provisional, Microsoft.VisualStudio.VSConstants.NewDocumentStateReason.Navigation))
            {
                return ShellUtils.OpenDocument(null, fullPath, line, col);
            }
        }

        public static void OutputMessage(string message, bool show = true)
        {
            // Null or empty messages are dropped before the pane is fetched.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            var pane = Renvilia.VisualStudio.Shell.OutputWindow.StandardOutputPane.General();
            if (show)
            {
                // With show set, the pane is brought forward before the line is written.
                pane.Show();
            }

            pane.WriteLine(message);
        }

        public static bool GetIVsHierarchy(string filename, out IVsHierarchy hierarchy, out uint itemid)
        {
            var rdt = Renvilia.VisualStudio.Shell.Services.VsRunningDocumentTable;
            // A read lock is enough to look the document up; it is released below once the lookup
            // succeeds.
            const _VSRDTFLAGS flags = _VSRDTFLAGS.RDT_ReadLock;

            if (ErrorHandler.Succeeded(rdt.FindAndLockDocument((uint)flags, filename, out hierarchy, out itemid, out var ppunkDocData, out var cookie)))
            {
                if (ppunkDocData != IntPtr.Zero)
                {
                    // FindAndLockDocument hands back an AddRef'd doc data pointer, and this
                    // Release balances it so the lookup holds no reference.
                    System.Runtime.InteropServices.Marshal.Release(ppunkDocData);
                }

                rdt.UnlockDocument((uint)flags, cookie);
            }

            // Success is judged by a non-null hierarchy, not by the HRESULT.
            return hierarchy != null;
        }

        public static bool GetIVsHierarchy(this IVsTextView view, out IVsHierarchy hierarchy, out uint itemid)
        {
            hierarchy = null;
            itemid = VSConstants.VSITEMID_NIL;

            try
            {
                //hierarchy & item id can be from any view
                var pWinFrame = Utils.ToIVsWindowFrame(view);
                // The window frame gives both values directly; only views without a frame fall
                // back to the running document table lookup by file path.
                if (pWinFrame != null)
                {
                    pWinFrame.GetProperty((int)__VSFPROPID.VSFPROPID_Hierarchy,
                        out object pvar);
                    hierarchy = (IVsHierarchy)pvar;

                    pWinFrame.GetProperty((int)__VSFPROPID.VSFPROPID_ItemID,
                        out pvar);
                    // The item ID comes back boxed as an int, and unboxing it straight to uint
                    // would throw, so it is unboxed as int and then converted. For example, -2
                    // becomes 0xFFFFFFFE.
                    itemid = (uint)(int)pvar;
                    return true;
                }

                return GetIVsHierarchy(Utils.GetFilePath(view), out hierarchy, out itemid);
            }
            catch { }

            // Any exception ends here as false; the out values keep whatever was set before the
            // throw.
            return false;
        }

        /// <summary>
        /// Gets language preferences for a specific language.
        /// </summary>
        /// <param name="site">Service provider.</param>
        /// <param name="guidLang">Language GUID.</param>
        public static LANGPREFERENCES2 GetLanguagePreferences(IServiceProvider site, Guid guidLang)
        {
            var textmanager = site.GetService(typeof(VsTextManagerClass)) as IVsTextManager2;

            // A one-element array whose guidLang selects which language's preferences the text
            // manager fills in; element 0 is returned by value.
            LANGPREFERENCES2[] langPrefs = new LANGPREFERENCES2[1];
            langPrefs[0].guidLang = guidLang;

            textmanager.GetUserPreferences2(null, null, langPrefs, null);
            return langPrefs[0];
        }

        public static LANGPREFERENCES3 GetLanguagePreferences3(IServiceProvider site, Guid guidLang)
        {
            var textmanager = site.GetService(typeof(VsTextManagerClass)) as IVsTextManager4;

            LANGPREFERENCES3[] langPrefs = new LANGPREFERENCES3[1];
            langPrefs[0].guidLang = guidLang;

            // Same pattern as above, through IVsTextManager4 and the LANGPREFERENCES3 layout.
            textmanager.GetUserPreferences4(null, langPrefs, null);
            return langPrefs[0];
        }

        /// <summary>
        /// Gets an instance of <see cref="IVsLanguageInfo"/> for a specific language.
        /// </summary>
        /// <param name="guidLangSvc">Language GUID.</param>
        public static IVsLanguageInfo GetLanguagInfo(Guid guidLangSvc)
        {
            var provider = (Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Package.GetGlobalService(typeof(Microsoft.VisualStudio.OLE.Interop.IServiceProvider));
            var iidIVsLanguageInfo = typeof(IVsLanguageInfo).GUID;
            // Queries the language service by its GUID for the IVsLanguageInfo interface; ppunk
            // stays zero when nothing is found.
            provider.QueryService(ref guidLangSvc, ref iidIVsLanguageInfo, out var ppunk);

            // Null when no pointer came back or the object does not implement IVsLanguageInfo.
            var lw = ppunk != IntPtr.Zero ? System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(ppunk) as IVsLanguageInfo : null;
            if (ppunk != IntPtr.Zero)
            {
                // This releases the AddRef done by QueryService
                System.Runtime.InteropServices.Marshal.Release(ppunk);
            }

            return lw;
        }

        /// <summary>
        /// Show tool window of type derived from <seealso cref="ToolWindowPane"/>
        /// </summary>
        /// <returns>reference to the <seealso cref="ToolWindowPane"/> object</returns>
        public static void ShowToolWindow<TType>(out TType toolWindowPane) where TType : ToolWindowPane
        {
            // Delegates to the shared shell helper, which fills the out parameter.
            Renvilia.VisualStudio.Shell.ShellUtils.ShowToolWindow(out toolWindowPane);
        }
    }
}
