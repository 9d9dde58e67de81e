/*
 * Creates a LicenseMargin for each document-role Phalanger or PHPProjection view, asking for a
 * place in the bottom margin container after the zoom control and before the horizontal scroll bar
 * container.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace PHP.VisualStudio.Language.MEF.LicenseMargin
{
    [Name("PHP Tools License Icon")]
    [Order(After = PredefinedMarginNames.ZoomControl, Before = PredefinedMarginNames.HorizontalScrollBarContainer)]
    [MarginContainer(PredefinedMarginNames.Bottom)]
    [ContentType("Phalanger")]
    [ContentType("PHPProjection")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal class LicenseMarginProvider : IWpfTextViewMarginProvider
    {
        public IWpfTextViewMargin CreateMargin(Microsoft.VisualStudio.Text.Editor.IWpfTextViewHost wpfTextViewHost, Microsoft.VisualStudio.Text.Editor.IWpfTextViewMargin marginContainer)
        {
            // A fresh margin on every call; nothing is cached or shared between views.
            return new LicenseMargin();
        }
    }
}
