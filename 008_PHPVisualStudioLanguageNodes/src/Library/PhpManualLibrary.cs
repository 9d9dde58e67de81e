/*
 * PHP manual library that uses the manual doc reference location, console-app global variables and
 * extra functions from ManualNodes.
 */
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Manual;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// .NET implementation of the PHP manual library.
    /// </summary>
    internal sealed class PhpManualLibrary : LibraryNodeFromContent
    {
        public PhpManualLibrary(Content root, string book, string lang)
            : base(root, book, lang, new PhpManualDocRefProvider())
        {
            // fake global variables
            GlobalVars = ManualNodes.ConsoleAppGlobalVariables;
        }

        /// <summary>
        /// These functions are appended after the content's own functions by the base constructor.
        /// </summary>
        protected override IEnumerable<IFunctionNode> GetAdditionalFunctions()
        {
            return ManualNodes.GetFunctions(this);
        }
    }
}
