/*
 * Hooks debug inlines into document and debuggable editor views of the listed content types. It
 * also declares the adornment layer their values are drawn on, ordered after text markers,
 * inter-line adornments and annotations.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.Editor.DebugInlines
{
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("HTML")]
    [ContentType("HTMLX")]
    [ContentType("Phalanger")]
    [ContentType("PHPProjection")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    [TextViewRole(PredefinedTextViewRoles.Debuggable)]
    sealed class DebugInlinesTextViewCreationListener : IWpfTextViewCreationListener
    {
        [Import]
        DebugInlinesController Controller { get; set; }

        /// <summary>Editor adornment layer definition.</summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name(DebugInlinesController.AdornmentLayerName)]
        [Order(After = "TextMarker")]
        [Order(After = "Inter Line Adornment")]
        [Order(After = "AnnotationLayer")]
        internal AdornmentLayerDefinition EditorAdornmentLayer { get; set; }

        public void TextViewCreated(IWpfTextView view)
        {
            // Only views hosted in a PHP editor window get a DebugInlinesViewController. The
            // instance is not stored here; the view and controller events it subscribes to hold
            // references to it.
            if (Utils.TryGetWindowFrame(view, out var windowFrame) && Utils.IsPhpEditorFactory(windowFrame))
            {
                new DebugInlinesViewController(Controller, view);
            }
        }
    }
}
