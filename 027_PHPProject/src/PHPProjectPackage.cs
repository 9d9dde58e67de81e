/*
 * Registers the PHP project type, the PHP editor and the interpreters service while the package
 * loads asynchronously. InitializeAsync completes the base initialization and moves to the main
 * thread. It then registers the project and editor factories, creates one interpreters service,
 * initializes it, and offers that same instance to every request for the service.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace PHP.Project
{
    /// <summary>
    /// The PHP project package: the PHP project type (.phpproj), the PHP editor factory, the PHP interpreters
    /// service and the CLI property page.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideProjectFactory(typeof(PHPProjectFactory), PhpConstants.LanguageName, PhpConstants.ProjectFileFilter, "phpproj", "phpproj", ".\\NullPath", LanguageVsTemplate = PhpConstants.LanguageName)]
    [ProvideService(typeof(IPhpInterpretersService), IsAsyncQueryable = true)]
    [ProvideObject(typeof(OptionPages.CliPropertyPage))]
    [Guid(GuidList.GuidPhpProjectPkgString)]
    public sealed class PHPProjectPackage : BasePackage
    {
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            // The factory registrations and service set-up below run after this switch, on the
            // main thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            RegisterProjectFactory(new PHPProjectFactory(this));
            RegisterEditorFactory(new PhpEditorFactory(this));

            var interpreters = new PhpInterpretersService(this);
            // The service is initialized before it is added, so no caller receives it
            // uninitialized; promote offers it beyond this package's own container.
            interpreters.Initialize();
            AddService(typeof(IPhpInterpretersService), (container, ct, type) => Task.FromResult<object>(interpreters), promote: true);
        }
    }
}
