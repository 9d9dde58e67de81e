using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Web.HTML.Projection;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.HtmlEditor;
using System.Diagnostics.CodeAnalysis;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.HtmlEditor
{
    public static class PhpTextViewCreationListener
    {
        /// <summary>
        /// Any exception while checking the editor factory is treated as "not a PHP editor".
        /// </summary>
        static bool EnableHtmlEditor(IVsTextView textViewAdapter)
        {
            try
            {
                if (Utils.IsPhpEditorFactory(textViewAdapter))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        public static void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            if (EnableHtmlEditor(textViewAdapter))
            {
                GuardedOperations.Call("PhpTextViewCreationListener", () =>
                {
                    DisableNavigationBarForSure();
                    InstallLanguageBlockManager(textViewAdapter);
                });
            }
        }

        static void InstallLanguageBlockManager(IVsTextView textViewAdapter)
        {
            var view = Utils.ToITextView(textViewAdapter);
            // Only projection-based views get a manager. The manager is keyed on the underlying
            // document buffer, not on the view's top buffer.
            if (view.TextBuffer is IProjectionBuffer)
            {
                // If this is not an HTML projection buffer, such as when C#
                // is embedded into an ASP.NET page directly, the language
                // block manager will not appear.  Other parts of the Venus
                // infrastructure test for this and use it to proceed.
                ITextBuffer diskBuffer = view.TextDataModel.DocumentBuffer;
                PhpLanguageBlockManager.Create(view, diskBuffer);
            }
        }

        /// <summary>
        /// Workaround for bug "HTML Editor's Navigation Bar is full of PHP function names"
        /// In case WebTools fails to hide the nnavigation bar, we know for sure it's useless for PHP projection buffers.
        /// Yes, this is ugly . . .
        /// </summary>
        static void DisableNavigationBarForSure()
        {
            var dte = Services.DTE; // or GetService(typeof(SDTE))
            try
            {
                var props = dte.Properties["TextEditor", "HTML"];
                if (props != null)
                {
                    var pShowNavigationBar = props.Item("ShowNavigationBar");
                    // The setting is written only when it reads as a boolean true, which avoids a
                    // redundant write.
                    if (pShowNavigationBar != null && (pShowNavigationBar.Value is bool) && (bool)pShowNavigationBar.Value)
                    {
                        pShowNavigationBar.Value = false;  // ShowNavigationBar := false
                    }
                }
            }
            catch { }
        }
    }
}
