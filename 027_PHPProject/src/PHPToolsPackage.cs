using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using PHP.Project.Commands;
using Renvilia.LicensePackage;
using Command = Microsoft.VisualStudioTools.Command;
using Task = System.Threading.Tasks.Task;

namespace PHP.Project
{
    /// <summary>
    /// The PHP tools package: the commands of the PHP menus (the profiler, the about box), the
    /// profiler tool window that its command opens, the new project wizard commands, the project
    /// creator service and the product popup at startup.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideService(typeof(IProjectCreatorService), IsAsyncQueryable = true)]
    [Guid(GuidList.GuidPhpToolsPkgString)]
    [ProvideToolWindow(typeof(Renvilia.VisualStudio.Profiler.ToolWindow.ProfilerToolWindowPane))]
    public sealed class PHPToolsPackage : BasePackage
    {
        /// <summary>The command set of the package's commands, which the project wizards raise.</summary>
        internal static readonly Guid CommandSet = new Guid(Renvilia.VisualStudio.Wizards.BaseWizard.GuidPhpProjectCmdSetString);

        /// <summary>The licensing service of the product, or null while the licensing package is not loaded.</summary>
        internal LicensingService LicensingSingleton => Renvilia.VisualStudio.Shell.Services.ILicensingService as LicensingService;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // The project wizards of 055 raise the three wizard commands on CommandSet, and ask for the
            // project creator service.
            RegisterCommands(new Command[]
            {
                new AboutCommand(this, PkgCmdID.cmdidAbout),
                new ProfilerCommand(this),
                new NewProjectWizardCommand(this),
                new ImportWizardCommand(this),
                new ComposerWizardCommand(this),
            }, CommandSet);

            AddService(typeof(IProjectCreatorService), (container, ct, type) => Task.FromResult<object>(new ProjectCreatorService(this)), promote: true);

            StartupHelper.InstallDialogOnStartup(this);
        }
    }
}
