using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Html.VS.Package.Common;
using System;
using System.Runtime.InteropServices;

namespace Renvilia.VisualStudio.Twig.Editor
{
    /// <summary>
    /// Factory for twig documents editors factory.
    /// Answers a query from visual studio for certain kind of documents (ideally *.twig: only those documents that are registered) 
    /// if it can be opened in a editor with the current editor factory (if this extender can open *.twig, it must handle documents that assumes Twig like content type).
    /// </summary>
    [Guid(TwigConstants.EditorFactoryGuid)]
    internal class TwigEditorFactory : WebEditorFactory
    {
        /// <summary>
        /// The final false goes to the WebEditorFactory base together with the factory and language
        /// guids; both guids must match the [Guid] attributes on this factory and on
        /// TwigLanguageInfo.
        /// </summary>
        public TwigEditorFactory(TwigPackage package)
            : base(package, new Guid(TwigConstants.EditorFactoryGuid), new Guid(TwigConstants.LanguageInfoGuid), false)
        {
        }
    }
}
