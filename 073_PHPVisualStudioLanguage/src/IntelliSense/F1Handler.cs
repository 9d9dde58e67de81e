using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes.Manual;
using PHP.VisualStudio.Language.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Windows;

namespace PHP.VisualStudio.Language.IntelliSense
{
	/// <summary>
	/// Handles F1 Help for the PHP.
	/// </summary>
	internal class F1Handler
	{
		/// <summary>
		/// Called to handle VK_F1 keyboard command. Performs either the default help action or the F1 Help action if the cursor is over a symbol.
		/// </summary>
		public static bool HandleF1Help(ITextView view)
		{
			// get caret position
			var pt = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
			// Outside a PHP buffer, false lets the editor run its normal F1 action.
			if (!pt.HasValue)
				return false;   // default behavior

			// open F1 Help

			var url = HandleF1Help(pt.Value);
			// Once the caret is in PHP, F1 counts as handled; a missing URL shows a message
			// instead of the default help.
			OpenF1HelpUrl(url);
			return true;
		}

		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		static void OpenF1HelpUrl(string url)
		{
			if (!string.IsNullOrEmpty(url))
			{
				Services.Telemetry.TrackEvent("F1Help", new Dictionary<string, string> { { "Url", url } });
				TrackHelpers.TrackFeature(KnownPhpFeatures.F1Help);

				try
				{
					// Starts the URL with the shell's default handler, normally the browser.
					System.Diagnostics.Process.Start(url);
				}
				catch (Exception e)
				{
					ExceptionUtils.HandleException(e);
					// Failures are reported and the user is told which URL could not be opened.
					MessageBox.Show(string.Format(Resources.Resources.UrlCouldNotBeOpened, url, e.Message), "Microsoft Visual Studio", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			else
			{
				Services.Telemetry.TrackEvent("F1 Help Not Found");
				MessageBox.Show(Resources.Resources.PhpHelpNotAvailable, "Microsoft Visual Studio", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		static string HandleF1Help(SnapshotPoint pt)
		{
			// find nodes at specified position

			var nodeinfo = CodeSenseHelpers.FindNodeAt(pt, MatchMode.MethodCall | MatchMode.StrictMatch);
			if (nodeinfo != null)
			{
				// we first process known nodes
				// if not matched we try the service

				return HandleF1Help(nodeinfo) ?? HandleF1HelpFromApi(nodeinfo);
			}

			return null;
		}

		static string HandleF1Help(ICodeSenseNodeInfo nodeinfo)
		{
			// Variables are looked up by name only: superglobals and $this have manual pages, and
			// other variables get none.
			if ((nodeinfo.NodeKind & Renvilia.PHP.Nodes.NodeKind.Variable) != 0)
			{
				var varname = new Renvilia.PHP.Syntax.VariableName(nodeinfo.ElementName);
				if (varname.IsAutoGlobal)
					return PhpManualDocRefProvider.GetAutoGlobalVarHelpUrl(varname.Value);
				if (varname.IsThisVariableName)
					return PhpManualDocRefProvider.GetThisVarHelpUrl();
			}
			else
			{
				// Resolve declarations.
				var node = CodeSenseHelpers.ResolveNodes(nodeinfo)
					.Select(n => n.OriginalNode)
					.OfType<INodeWithHelp>()
					.FirstOrDefault();

				if (node != null)
				{
					return node.F1HelpUrl;
				}
			}

			return null;
		}

		static string HandleF1HelpFromApi(Renvilia.PHP.CodeSense.Parser.ICodeSenseNodeInfo nodeinfo)
		{
			return null;
		}
	}
}
