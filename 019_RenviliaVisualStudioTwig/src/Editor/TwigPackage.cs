/*
 * Registers Twig support through attributes: the language service, an Advanced options page, the
 * .twig extension mapping, the editor factory and a logical view for that factory. Initialize
 * creates a TwigLanguageInfo, adds it as a promoted service and registers the editor factory.
 * Initialize then stores the package in a static field. The static AdvancedOptions property uses
 * that field to fetch the options page, so the property works only after Initialize has run.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Editor.Htmlx;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.Twig.Editor
{
    /// <summary>
    /// Twig language support for Visual Studio.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideLanguageService(typeof(TwigLanguageInfo), TwigConstants.TopContentType, TwigConstants.TemplateId,
        RequestStockColors = true,
        ShowSmartIndent = true,
        ShowCompletion = true,
        DefaultToInsertSpaces = true,
        HideAdvancedMembersByDefault = false,
        EnableAdvancedMembersOption = true,
        ShowDropDownOptions = true)]
    [ProvideLanguageEditorOptionPage(typeof(TwigAdvancedOptions), TwigConstants.TopContentType, null, TwigConstants.AdvancedPageName, "#209")]
    [ProvideLanguageExtension(typeof(TwigLanguageInfo), TwigConstants.FileExtension)]
    [ProvideEditorExtension2(typeof(TwigEditorFactory), TwigConstants.FileExtension, TwigConstants.Priority, new string[] { TwigConstants.EditorExtension }, NameResourceID = TwigConstants.TemplateEditorId)]
    [ProvideEditorLogicalView(typeof(TwigEditorFactory), "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}")]
    [Guid(TwigConstants.PackageGuid)]
    public sealed class TwigPackage : Package
    {
        /// <summary>
        /// Provides a package of the current singleton instance.
        /// </summary>
        static TwigPackage _package;

        // The wrapper is a struct with no fields, so the default value needs no construction.
        // GetInstance forwards to Package.GetDialogPage, which creates the page of that type on
        // first request.
        static PageSingletonWrapper<TwigAdvancedOptions> _general;

        // _package is null until Initialize finishes, and reading this property before then throws
        // on the null package.
        public static TwigAdvancedOptions AdvancedOptions { get { return _general.GetInstance(_package); } }

        /// <summary>
        /// Internal wrapper to page singleton instance.
        /// </summary>
        /// <typeparam name="T">Type of the dialog page.</typeparam>
        private struct PageSingletonWrapper<T> where T : DialogPage
        {
            public T GetInstance(TwigPackage package) => (T)package.GetDialogPage(typeof(T));
        }

        #region Package Members

        /// <summary>
        /// Sets up the package.
        /// </summary>
        protected override void Initialize()
        {
            // The base setup runs first. The language service is then added with promote set to
            // true, which makes it visible beyond this package's own service container.
            base.Initialize();

            // Twig language support
            var service = new TwigLanguageInfo(this);
            ((IServiceContainer)this).AddService(service.GetType(), service, true);
            // Registering the factory lets the shell use it for the .twig extension declared in
            // the ProvideEditorExtension2 attribute.
            this.RegisterEditorFactory(new TwigEditorFactory(this));
            // _package is set last, so AdvancedOptions becomes usable only once the service and
            // factory are in place.
            _package = this;
        }

        #endregion
    }
}
