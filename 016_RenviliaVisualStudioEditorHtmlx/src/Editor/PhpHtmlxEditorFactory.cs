/*
 * Two editor factories on one base class, each passing its own Guid attribute value to the base;
 * they differ only in the boolean third argument, false for PhpHtmlxEditorFactory and true for
 * PhpCodePageHtmlxEditorFactory.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Editor.Htmlx.Editor
{
    [Guid("3D2461EC-8045-4AA9-ABFB-812292AE795D")]
    public class PhpHtmlxEditorFactory : AbstractPhpHtmlxEditorFactory
    {
        public PhpHtmlxEditorFactory(Package package)
            : base(package, typeof(PhpHtmlxEditorFactory).GUID, false)
        {
        }
    }

    [Guid("3D2461EC-8045-4AA9-ABFB-812292AE795C")]
    public class PhpCodePageHtmlxEditorFactory : AbstractPhpHtmlxEditorFactory
    {
        public PhpCodePageHtmlxEditorFactory(Package package)
            : base(package, typeof(PhpCodePageHtmlxEditorFactory).GUID, true)
        {
        }
    }
}
