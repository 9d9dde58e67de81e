/*
 * Exports through MEF a lookup of the Web Tools HTML content type handler's command target at a
 * position in a text view, wrapped so that callers receive an OLE command target.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared.Editor;
using System;
using IVsServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using PHP.VisualStudio.Language.HtmlEditor;
using System.ComponentModel.Composition;
using Renvilia.VisualStudio.Editor.Htmlx.Interop;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    [Export(typeof(IHtmlxContentTypeHandler))]
    class HtmlxContentTypeHandler : IHtmlxContentTypeHandler
    {
        public Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget GetCommandTargetOfLocation(IPropertyOwner propertyOwner, ITextView textView, int position)
        {
            // The handler is looked up per property owner; when none is found, the
            // null-conditional call leaves commandTarget null.
            var contentTypeHandler = ServiceManager.GetService<Microsoft.WebTools.Languages.Html.Editor.ContentType.Def.IContentTypeHandler>(propertyOwner);
            var commandTarget = contentTypeHandler?.GetCommandTargetOfLocation(textView, position);
            // A null target is returned as null instead of being wrapped, so callers can test the
            // result directly.
            return commandTarget == null ? null : new CommandTargetToOleShim(textView, commandTarget);
        }
    }
}
