/*
 * Adds a split-view selection margin to the bottom-right corner of interactive Twig template
 * views. The margin is created only when the view's project can be found, that project offers
 * Composer support, and the advanced options set split view to Show.
 */
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// The provider for the custom margin.
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [MarginContainer(PredefinedMarginNames.BottomRightCorner)]
    [Order(Before = "BottomRightCorner")]
    [Name(TwigSplitViewSelectionMargin.MarginName)]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    [ContentType("Twig Templates")]
    internal class TwigSplitViewSelectionMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        internal IProjectManagerService _service { get; set; }

        #region IWpfTextViewMarginProvider

        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            var project = _service.TryGetProjectFromObject(wpfTextViewHost.TextView);
            // Returning null means no margin for this view; a null AdvancedOptions also counts as
            // not Show, because the ?. comparison then yields null.
            if (project is null || project.GetService<IComposerEnabledProject>() is null
                || TwigPackage.AdvancedOptions?.EnableSplitView != SplitViewEnabled.Show)
                return null;
            // The margin is bound to the document buffer of the view's data model.
            var ret = new TwigSplitViewSelectionMargin(project, wpfTextViewHost.TextView.TextDataModel.DocumentBuffer);

            return ret;
        }

        #endregion
    }
}
