using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace PHP.Project
{
    /// <summary>
    /// The PHP project package: the PHP project type (.phpproj), and the PHP editor factory.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideProjectFactory(typeof(PHPProjectFactory), PhpConstants.LanguageName, PhpConstants.ProjectFileFilter, "phpproj", "phpproj", ".\\NullPath", LanguageVsTemplate = PhpConstants.LanguageName)]
    [Guid(GuidList.GuidPhpProjectPkgString)]
    public sealed class PHPProjectPackage : BasePackage
    {
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            RegisterProjectFactory(new PHPProjectFactory(this));
            RegisterEditorFactory(new PhpEditorFactory(this));
        }
    }
}
