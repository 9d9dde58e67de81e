/*
 * Gives the PhpLanguage behaviour a second identity. The Guid attribute supplies the language
 * service GUID that the package registers for the .php extension, and the name override reports
 * PHPProjection.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using OLECMDEXECOPT = Microsoft.VisualStudio.OLE.Interop.OLECMDEXECOPT;
using PHP.VisualStudio.Language.Refactoring;

namespace PHP.VisualStudio.Language
{
    [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1204:StaticElementsMustAppearBeforeInstanceElements")]
    [Guid("16b0638d-251a-4705-98d2-5251112c4140")]
    sealed internal class PHPProjectionLanguageInfo : PhpLanguage
    {
        public PHPProjectionLanguageInfo() : base()
        {
        }

        public override int GetLanguageName(out string bstrName)
        {
            // Matches the language name used in the package's ProvideLanguageService and option
            // page registrations.
            bstrName = "PHPProjection";
            return VSConstants.S_OK;
        }
    }
}
