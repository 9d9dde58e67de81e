/*
 * Registers a Smarty template editor with Visual Studio. On initialization the package publishes a
 * small language service and registers an editor factory for .tpl files. The language service
 * answers the extension, name and language-id queries, the name-of-location query and the
 * breakpoint check. It returns E_FAIL for colorizing, code window management and the other
 * debugger lookups. SmartyConstants holds the GUIDs, resource IDs, extension and content-type
 * names that tie the attributes, factory and language service together.
 */
using Renvilia.VisualStudio.Editor.Htmlx;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.WebTools.Languages.Html.VS.Package.Common;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Renvilia.VisualStudio.Smarty.Editor
{
    [Guid(SmartyConstants.EditorFactoryGuid)]
    public class SmartyEditorFactory : WebEditorFactory
    {
        /// <summary>
        /// Passes the same editor-factory GUID that the class's Guid attribute uses, plus the
        /// language-service GUID, which links editors from this factory to SmartyLanguageInfo.
        /// </summary>
        public SmartyEditorFactory(SmartyPackage package)
            : base(package, new System.Guid(SmartyConstants.EditorFactoryGuid), new System.Guid(SmartyConstants.LanguageInfoGuid), false)
        {
        }
    }

    [Guid(SmartyConstants.LanguageInfoGuid)]
    sealed class SmartyLanguageInfo : IVsLanguageInfo, IVsLanguageDebugInfo
    {
        public SmartyLanguageInfo(System.IServiceProvider serviceProvider)
        {
        }

        /// <summary>
        /// Returns E_FAIL with a null manager, so this service supplies no code window manager.
        /// </summary>
        public int GetCodeWindowManager(IVsCodeWindow pCodeWin, out IVsCodeWindowManager ppCodeWinMgr)
        {
            ppCodeWinMgr = null;
            return VSConstants.E_FAIL;
        }

        public int GetFileExtensions(out string pbstrExtensions)
        {
            pbstrExtensions = ".tpl";
            return VSConstants.S_OK;
        }

        public int GetLanguageName(out string bstrName)
        {
            // Reports the top-level content type name, which matches the "Smartyx" name given to
            // ProvideLanguageService on the package.
            bstrName = SmartyConstants.TopContentType;
            return VSConstants.S_OK;
        }

        public int GetColorizer(IVsTextLines pBuffer, out Microsoft.VisualStudio.TextManager.Interop.IVsColorizer ppColorizer)
        {
            ppColorizer = null;
            return VSConstants.E_FAIL;
        }

        public int GetLanguageID(IVsTextBuffer pBuffer, int iLine, int iCol, out System.Guid pguidLanguageID)
        {
            // Every position in every buffer reports this class's own GUID, which is
            // LanguageInfoGuid from its Guid attribute, whatever the line and column.
            pguidLanguageID = typeof(SmartyLanguageInfo).GUID;
            return VSConstants.S_OK;
        }

        public int GetLocationOfName(string pszName, out string pbstrMkDoc, TextSpan[] pspanLocation)
        {
            pbstrMkDoc = null;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// Succeeds with an empty name and echoes the column as the line offset. Callers therefore
        /// get no named location rather than an error.
        /// </summary>
        public int GetNameOfLocation(IVsTextBuffer pBuffer, int iLine, int iCol, out string pbstrName, out int piLineOffset)
        {
            pbstrName = string.Empty;
            piLineOffset = iCol;

            return VSConstants.S_OK;

        }

        public int GetProximityExpressions(IVsTextBuffer pBuffer, int iLine, int iCol, int cLines, out IVsEnumBSTR ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }

        public int IsMappedLocation(IVsTextBuffer pBuffer, int iLine, int iCol)
        {
            return VSConstants.E_FAIL;
        }

        public int ResolveName(string pszName, uint dwFlags, out IVsEnumDebugName ppNames)
        {
            ppNames = null;
            return VSConstants.E_FAIL;
        }

        public int ValidateBreakpointLocation(IVsTextBuffer pBuffer, int iLine, int iCol, TextSpan[] pCodeSpan)
        {
            // Accepts any requested position as a breakpoint location by setting the span's start
            // and end line to the given line. Only element 0 is written, so callers must pass a
            // non-empty array, and the columns keep whatever values the caller supplied.
            pCodeSpan[0].iStartLine = pCodeSpan[0].iEndLine = iLine;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// The registration attributes bind the .tpl extension both to the language service and to the
    /// editor factory. The factory's logical view GUID is given explicitly.
    /// </summary>
    [Guid(SmartyConstants.PackageGuid)]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideLanguageService(typeof(SmartyLanguageInfo),
        "Smartyx", // Name as registered in language service
        SmartyConstants.TemplateId, // Resource ID for Name
        RequestStockColors = true, // Turn this on to request default color settings
        ShowSmartIndent = true, // Tells VS to fill in the item in the tools->options->text editor->all langs->smartIdent page
        ShowCompletion = true, // Use completion (like intellisense)
        DefaultToInsertSpaces = true,
        HideAdvancedMembersByDefault = false,
        EnableAdvancedMembersOption = true,
        ShowDropDownOptions = true
        )]
    [ProvideLanguageExtension(typeof(SmartyLanguageInfo), ".tpl")] // Associate file extensions with this language service
    [Renvilia.VisualStudio.Editor.Htmlx.ProvideEditorExtension2(typeof(SmartyEditorFactory), SmartyConstants.FileExtension, SmartyConstants.Priority,
    new[] { SmartyConstants.EditorExtension }, NameResourceID = SmartyConstants.TemplateEditorId)]
    [ProvideEditorLogicalView(typeof(SmartyEditorFactory), "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}")]
    public sealed class SmartyPackage : Package
    {
        // base.Initialize runs first. The language service is then added as a service keyed by its
        // own type, with promote set to true so the parent container also offers it. The editor
        // factory is registered last.
        protected override void Initialize()
        {
            base.Initialize();
            SmartyLanguageInfo langService = new SmartyLanguageInfo(this);
            ((IServiceContainer)this).AddService(langService.GetType(), langService, true);
            this.RegisterEditorFactory(new SmartyEditorFactory(this));
        }
    }
}

namespace Renvilia.VisualStudio.Smarty
{
    internal static class SmartyConstants
    {
        public const string EditorExtension = "*:1";
        public const int TemplateEditorId = 102;
        public const int TemplateId = 107; // Resource ID for Name
        public const int Priority = 50;

        public const string PackageGuid = "BB7097F3-8FBE-4AE3-A9CB-3750D0A3C646";
        public const string LanguageInfoGuid = "A8BBC560-01FF-4FA5-A06F-56CDFA0C4798";
        public const string EditorFactoryGuid = "860C87A7-94A1-4710-828D-3464259EA234";

        public const string FileExtension = ".tpl";
        /// <summary>
        /// There are two content type names. TopContentType is what the language service reports as
        /// its language name, and ContentType is the name the completion exports bind to.
        /// </summary>
        public const string TopContentType = "Smartyx";
        public const string ContentType = "Smarty";
    }
}
