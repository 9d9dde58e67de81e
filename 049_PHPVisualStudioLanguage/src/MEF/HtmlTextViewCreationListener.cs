/*
 * Hooks document-role text views of WebForms content and passes each new view adapter straight to
 * HtmlEditor.PhpTextViewCreationListener.VsTextViewCreated; this class adds no logic of its own.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using PHP.VisualStudio.Language.Editor;

namespace PHP.VisualStudio.Language.MEF
{
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType("WebForms")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal class HtmlTextViewCreationListener : IVsTextViewCreationListener
    {
        void IVsTextViewCreationListener.VsTextViewCreated(IVsTextView textViewAdapter)
        {
            PHP.VisualStudio.Language.HtmlEditor.PhpTextViewCreationListener.VsTextViewCreated(textViewAdapter);
        }
    }
}
