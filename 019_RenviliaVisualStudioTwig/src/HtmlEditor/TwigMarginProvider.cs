/*
 * Supplies the Twig banner margin in the top margin container of interactive views showing Twig
 * template content. CreateMargin asks the imported project manager service for the project that
 * owns the text view. It creates a TwigMargin only when that project exists and offers an
 * IComposerEnabledProject service. Otherwise it returns null, so the view gets no banner.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.PHP.Nodes.Providers;
using PHP.Project.Immutable;

namespace Renvilia.VisualStudio.Twig.HtmlEditor
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("Twig Banner")]
    [Order(Before = PredefinedMarginNames.Top)]
    [ContentType("Twig Templates")]
    [MarginContainer(PredefinedMarginNames.Top)]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    internal class TwigMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// Service that allows to obtain the project containing a specific article
        /// </summary>
        [Import]
        internal IProjectManagerService _service { get; set; }

        /// <summary>
        /// Create a margin in case that the project allows it
        /// </summary>
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            var project = _service
                .TryGetProjectFromObject(wpfTextViewHost.TextView);

            if (project == null || project.GetService<IComposerEnabledProject>() == null)
            {
                return null;
            }
            return new TwigMargin(project);
        }
    }
}
