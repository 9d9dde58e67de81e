/*
 * Registers Smarty templates with the HTML editing support through a WebEditorFactory built with
 * fixed identifiers.
 */
using System;
using Microsoft.VisualStudio.Html.Package.Package.Common;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Provides the HTML editor used for editing .tpl resources.
    /// </summary>
    [Guid("860C87A7-94A1-4710-828D-3464259EA234")]
    public class SmartyEditorFactory : WebEditorFactory
    {
        /// <summary>
        /// The first Guid repeats this class's Guid attribute and the second equals
        /// SmartyLanguageInfo's, tying opened files to that language service.
        /// </summary>
        public SmartyEditorFactory(SmartyPackage package)
          : base(package, new Guid("860C87A7-94A1-4710-828D-3464259EA234"), new Guid("A8BBC560-01FF-4FA5-A06F-56CDFA0C4798"), false)
        {
        }
    }
}
