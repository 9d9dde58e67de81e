/*
 * Exports the provider for the split-view mode selector, placed in the bottom-right corner margin
 * container of interactive Twigx views. A selector is created only when the view has a project
 * that offers IComposerEnabledProject and EnableSplitView is Show.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Editor;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Order(Before = PredefinedMarginNames.BottomRightCorner)]
    [MarginContainer(PredefinedMarginNames.BottomRightCorner)]
    [ContentType("Twigx")]
    [Name(TwigSplitViewSelectionMargin.MarginName)]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    internal class TwigSplitViewSelectionMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        internal IProjectManagerService _service { get; set; }

        public IWpfTextViewMargin CreateMargin(
            IWpfTextViewHost wpfTextViewHost,
            IWpfTextViewMargin marginContainer)
        {
            IProject project = _service.TryGetProjectFromObject(wpfTextViewHost.TextView);
            // A null AdvancedOptions makes the comparison with Show false, so no selector is
            // created; returning null means the view gets no margin from this provider.
            if (project == null || project.GetService<IComposerEnabledProject>() == null || TwigPackage.AdvancedOptions?.EnableSplitView != SplitViewEnabled.Show)
            {
                return null;
            }

            return new TwigSplitViewSelectionMargin(project, wpfTextViewHost.TextView);
        }
    }
}
