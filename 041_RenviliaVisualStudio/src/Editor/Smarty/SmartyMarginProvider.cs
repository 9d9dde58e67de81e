/*
 * Provides, through MEF, a top-margin banner for interactive views of Smarty templates, creating a
 * SmartyMargin bound to the view's project.
 */
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;

namespace Renvilia.VisualStudio.Editor.Smarty
{
	[Export(typeof(IWpfTextViewMarginProvider))]
	[Name("Smarty Banner")]
	[Order(Before = PredefinedMarginNames.Top)]
	[MarginContainer(PredefinedMarginNames.Top)]
	[ContentType("Smarty Templates")]
	[TextViewRole(PredefinedTextViewRoles.Interactive)]
	internal class SmartyMarginProvider : IWpfTextViewMarginProvider
	{
		[Import]
		internal IProjectManagerService _service { get; set; }

		#region IWpfTextViewMarginProvider Members

		public IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
		{
			// Only for projects with Composer support
			var project = _service.TryGetProjectFromObject(wpfTextViewHost.TextView);
			// Returning null means no margin is shown. The margin is created only when the view
			// maps to a project that offers IComposerEnabledProject.
			if (project == null || project.GetService<IComposerEnabledProject>() == null)
			{
				return null;
			}

			return new SmartyMargin(project);
		}

		#endregion
	}
}
