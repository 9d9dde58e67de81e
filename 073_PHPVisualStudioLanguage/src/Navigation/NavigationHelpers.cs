using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using System.IO;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Errors;

namespace PHP.VisualStudio.Language.Navigation
{
    /// <summary>
    /// Navigation in source code.
    /// </summary>
    static class NavigationHelpers
	{
		#region Find Symbol Results

		public static void ShowFindSymbolResults(BaseNode[] results, string expressionString)
		{
			ShowFindSymbolResults(new NodeList(results), expressionString);
		}

        public static void ShowFindSymbolResults(IEnumerable<NodeReference> results, string expressionString)
        {
            ShowFindSymbolResults(new NodeReferenceList(results), expressionString);
        }

        static void ShowFindSymbolResults(IVsNavInfo info, string expressionString)
        {
            var vsFindSymbol = Renvilia.VisualStudio.Shell.Services.GetService<IVsFindSymbol, SVsObjectSearch>();

            // need to display the results -> use the VS search interface
            VSOBSEARCHCRITERIA2 obsrch = new VSOBSEARCHCRITERIA2();
            obsrch.eSrchType = VSOBSEARCHTYPE.SO_SUBSTRING;
            obsrch.pIVsNavInfo = info;
            obsrch.grfOptions = (uint)_VSOBSEARCHOPTIONS2.VSOBSO_LISTREFERENCES;
            // The name fills the window's results caption; an empty or null expression shows "..."
            // instead.
            obsrch.szName = string.IsNullOrEmpty(expressionString) ? "..." : expressionString; // "Show Results for..." text
            var guidSearch = new Guid("8925166e-a743-a9e2-9224-dde206545104");

            // simulate symbol search
            ErrorHandler.ThrowOnFailure(vsFindSymbol.DoSearch(ref guidSearch, new[] { obsrch }));
        }

		#endregion

		#region FilePosition Helpers

		// various helpers to deal with file positions

        public static ShortPosition PrimaryPos(INodeSpan location)
		{
			// A null location gives the invalid position rather than throwing.
			if (location == null)
				return ShortPosition.Invalid;

			return location.PositionInFile;
		}

		static string PhysicalFileName(INodeSpan location)
		{
            if (location is IInternalNodeSpan ispan)
            {
                // Items that can provide their own physical path, such as entries inside archives,
                // use it; a null result falls back to the file name.
                string path = ispan.PreparePhysicalPath();
                if (path != null)
                    return path;
            }

            // The editor opens documents by absolute path, so a relative file name is resolved
            // against the current directory.
            return Path.GetFullPath(location.FileName);
		}
        #endregion

        #region User actions - Go To Definition

        public static void GoToDef(INodeSpan location)
		{
			NavigateTo(location, true);
		}

        /// <summary>
        /// Open the file in the editor and sets the caret to the given position.
        /// </summary>
        /// <param name="location">Element location.</param>
        /// <param name="preview">Whether the document is opened in preview mode, which means it can be replaced by a next preview document.</param>
        /// <returns>Created or opened view.</returns>
        public static IVsTextView NavigateTo(INodeSpan location, bool preview = false)
		{
			// A null location opens nothing and returns null.
			if (location == null)
				return null;

			var pos = PrimaryPos(location);
			var str = PhysicalFileName(location);

			if (preview)
				return ShellUtils.OpenDocumentAsProvisional(str, pos.Line, pos.Column);
			else
				return ShellUtils.OpenDocument(null, str, pos.Line, pos.Column);
		}

		#endregion
	}
}
