/*
 * Places a banner margin above interactive Smarty text views, showing a Composer info bar.
 * CreateMargin looks up the view's project. It returns no margin when there is no project or the
 * project lacks the Composer service. Otherwise it builds the bar with the Smarty resources, the
 * "smarty/smarty" string, a don't-show-again flag key, and a predicate that matches
 * SmartyFramework.
 */
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Smarty.Framework;
using Renvilia.VisualStudio.Smarty.InfoBar;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Smarty.InfoBar
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Order(Before = PredefinedMarginNames.Top)]
    [MarginContainer(PredefinedMarginNames.Top)]
    [ContentType("Smartyx")]
    [Name("Smarty Banner")]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    internal class SmartyMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        internal IProjectManagerService _service { get; set; }
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            var project = _service.TryGetProjectFromObject(wpfTextViewHost.TextView);
            // Returning null tells the editor to add no margin for this view.
            if (project == null || project.GetService<IComposerEnabledProject>() == null)
                return null;
            return new ComposerInfoBar(project, SmartyResources.ResourceManager, "smarty/smarty", "SmartyMarginDontShowAgainFlag", (p) => p is SmartyFramework);
        }
    }
}
