/*
 * Registers, through MEF, a command-controller factory for the "Smarty Templates" content type
 * that gives each text view one SmartyCommandHandler. That handler receives the imported
 * completion broker and project service. It also receives a delegate that yields the HTML
 * classifier's artifact collection for the buffer.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Microsoft.WebTools.Languages.Shared.Editor.Services;

namespace Renvilia.VisualStudio.Editor.Smarty
{
	[Order][Name("SmartyController")]
	[ContentType("Smarty Templates")]
	[Export(typeof(IControllerFactory))]
	public class CommonControllerFactory : IControllerFactory
	{
		[Import]
		private ICompletionBroker _completion { get; set; }

		[Import]
		private IProjectManagerService _service { get; set; }

		public IEnumerable<ICommandTarget> GetControllers(ITextView textView, ITextBuffer textBuffer)
		{
			// Obtain classifier
			Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassifier classifier = null;

			// The classifier is looked up through ServiceManager on the first call of the
			// delegate, not when the controller is built. The captured local then reuses that
			// classifier on later calls.
			return new List<ICommandTarget>() { new SmartyCommandHandler(() => (classifier ?? (classifier = ServiceManager.GetService<Microsoft.WebTools.Languages.Html.Editor.Classification.HtmlClassifier>(textBuffer))).ArtifactCollection, _service, textView, _completion) };
		}
	}
}
