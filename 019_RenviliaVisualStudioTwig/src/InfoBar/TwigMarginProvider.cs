using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Frameworks;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using global::PHP.Project.Immutable;

namespace Renvilia.VisualStudio.Twig.InfoBar
{
    /// <summary>
    /// Exports a MarginProvider that creates the <see cref="ComposerInfoBar"/>.
    /// </summary>
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("Twig Banner")]
    [Order(Before = "Top")]
    [TextViewRole(PredefinedTextViewRoles.Interactive)]
    [MarginContainer(PredefinedMarginNames.Top)]
    [ContentType(TwigConstants.TopContentType)]
    internal class TwigMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// Used to get the <see cref="IProject"/> from the view.
        /// </summary>
        [Import]
        internal IProjectManagerService _service { get; set; }

        /// <summary>
        /// Creates an instance of the <see cref="ComposerInfoBar"/>.
        /// </summary>
        /// <param name="wpfTextViewHost">The currently opened view.</param>
        /// <param name="marginContainer">An empty margin container.</param>
        /// <returns>A <see cref="ComposerInfoBar"/> if the view is associated with a Composer enabled project, otherwise <c>null</c>.</returns>
        public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            // The banner appears only for views whose project exposes the composer service.
            var project = _service.TryGetProjectFromObject(wpfTextViewHost.TextView);
            if (project == null || project.GetService<IComposerEnabledProject>() == null)
            {
                return null;
            }

            // Other arguments are passed through unchanged; the last one matches frameworks by
            // TwigFramework type.
            return new ComposerInfoBar(project, TwigResources.ResourceManager, "twig/twig", "TwigMarginDontShowAgain", framework => framework is TwigFramework);
        }
    }
}
