using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Design;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;



using Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands;

using COMTypes = System.Runtime.InteropServices.ComTypes;
using Renvilia.VisualStudio.ProjectSystem.Debugger;

using Task = System.Threading.Tasks.Task;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, RegisterUsing = RegistrationMethod.CodeBase, AllowsBackgroundLoading = true)]    
    [ProvideAutoLoad("{f1536ef8-92ec-443c-9ed7-fdadf150da82}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource(1000, 1)]

    [Guid(ProjectSystemPackageGuidString)]
    public sealed class ProjectSystemPackage :
        AsyncPackage
    {
        public ProjectSystemPackage()
        {
            // Instance is set during construction, so it is available before InitializeAsync runs.
            Instance = this;
        }

        /// <summary>
        /// Package GUID string.
        /// </summary>
        public const string ProjectSystemPackageGuidString = PackageGuids.RenviliaVSProjectSystemGuidString;

        /// <summary>
        /// Package GUID.
        /// </summary>
        public static readonly Guid ProjectSystemPackageGuid = PackageGuids.RenviliaVSProjectSystemGuid;

        public static ProjectSystemPackage Instance;

        private IWebPackageLoader _webPackageLoader;

        #region Package Members

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // When initialized asynchronously, the current thread may be a background thread at this point.
            // Do any initialization that requires the UI thread after switching to the UI thread.
            await base.InitializeAsync(cancellationToken, progress);
            // The menu command service and MEF imports below are used on the UI thread, so the
            // switch must happen first.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var componentModel = (IComponentModel)await GetServiceAsync(typeof(SComponentModel));
            // Menu commands are registered before the web packages are loaded, so the menus exist
            // even if package loading fails later.
            await InitializeMenuCommandsAsync(componentModel.DefaultCompositionService);
            _webPackageLoader = componentModel.GetService<IWebPackageLoader>();
            // A missing IWebPackageLoader export would throw here, after the commands are already
            // registered.
            await _webPackageLoader.EnsureRequiredPackagesAsync();
        }

        /// <summary>
        /// Registers the web browser and script debugging menu commands.
        /// </summary>
        private async Task InitializeMenuCommandsAsync(ICompositionService compositionService)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Without the menu service no commands are added and the method returns quietly.
            OleMenuCommandService mcs = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;

            if (mcs != null)
            {
                // Create the new Web Browser menus.
                var menu = new WebBrowsersMenuCommand(PackageIds.cmdidWebBrowsers);
                // Imports must be satisfied before AddCommand so the command's handlers see their
                // dependencies when first queried.
                AttributedModelServices.SatisfyImportsOnce(compositionService, menu);
                mcs.AddCommand(menu);

                // Web Browser menu text updater.
                WebBrowserMenuTextUpdater textUpdater = new WebBrowserMenuTextUpdater();
                AttributedModelServices.SatisfyImportsOnce(compositionService, textUpdater);
                mcs.AddCommand(textUpdater);

                OleMenuCommand cmd;

                // Each command is composed and then added in the same order, and the shared
                // variable is reused only after the previous add.
                cmd = new EnableScriptDebuggingCommand();
                AttributedModelServices.SatisfyImportsOnce(compositionService, cmd);
                mcs.AddCommand(cmd);

                cmd = new DisableScriptDebuggingCommand();
                AttributedModelServices.SatisfyImportsOnce(compositionService, cmd);
                mcs.AddCommand(cmd);

                cmd = new ScriptDebuggingMenuTextUpdater();
                AttributedModelServices.SatisfyImportsOnce(compositionService, cmd);
                mcs.AddCommand(cmd);
            }
        }

        #endregion

    }
}
