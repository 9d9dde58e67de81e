/*
 * Package attributes register the Smarty language service with .tpl as its extension, and an
 * editor factory as the primary logical view for .tpl files. Initialize calls the base first, then
 * adds a SmartyLanguageInfo as a service and registers a SmartyEditorFactory built on this
 * package.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Renvilia.VisualStudio.Editor.Common;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// This class represents the Smarty editor.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [Guid("BB7097F3-8FBE-4AE3-A9CB-3750D0A3C646")]

    #region Language Service

    // Language Service
    // ----------------
    [ProvideLanguageService(typeof(SmartyLanguageInfo), "Smarty Templates", 107,
        RequestStockColors = true,
        ShowSmartIndent = true,
        ShowCompletion = true,
        DefaultToInsertSpaces = true,
        HideAdvancedMembersByDefault = false,
        EnableAdvancedMembersOption = true,
        ShowDropDownOptions = true)]
    [ProvideLanguageExtension(typeof(SmartyLanguageInfo), ".tpl")]

    #endregion

    #region Editor Factory

    // Associate the model with a specific view.
    [ProvideEditorLogicalView(typeof(SmartyEditorFactory), VSConstants.LOGVIEWID.Primary_string)]

    // Declare that our editor can edit files with extension = .tpl
    [ProvideEditorExtension2(typeof(SmartyEditorFactory), ".tpl", 0x32, new string[] { "*:1" }, NameResourceID = 102)]

    #endregion

    public sealed class SmartyPackage : Package
    {
        protected override void Initialize()
        {
            base.Initialize();

            // Added under its own runtime type, the type named in ProvideLanguageService, and
            // promoted so it is reachable beyond this package's container.
            var languageInfo = new SmartyLanguageInfo(this);
            (this as IServiceContainer).AddService(languageInfo.GetType(), languageInfo, true);

            // The factory is built with this package, which the WebEditorFactory base receives.
            this.RegisterEditorFactory(new SmartyEditorFactory(this));
        }
    }
}
