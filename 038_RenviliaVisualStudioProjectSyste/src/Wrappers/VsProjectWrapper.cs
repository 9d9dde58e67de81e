/*
 * Wraps one project hierarchy together with its solution wrapper and exposes its GUID, web-project
 * status, name and directory. The GUID is read from the solution service on first access and
 * cached. The web-status, directory and GUID properties require the UI thread.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    internal class VsProjectWrapper : IVsProjectWrapper
    {
        /// <summary>
        /// Guid.Empty means not fetched yet, so an empty GUID from the solution is fetched again on
        /// each access.
        /// </summary>
        private Guid _projectGuid;

        public IVsHierarchy ProjectHierarchy { get; }
        public IVsSolutionWrapper Solution { get; private set; }
        private IServiceProvider ServiceProvider { get; }

        public Guid ProjectGuid
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(ProjectGuid));

                if (_projectGuid == Guid.Empty)
                {
                    // A failed HRESULT from GetGuidOfProject becomes an exception through
                    // ErrorHandler.ThrowOnFailure.
                    ErrorHandler.ThrowOnFailure(ServiceProvider.GetService<IVsSolution, SVsSolution>().GetGuidOfProject(ProjectHierarchy, out _projectGuid));
                }

                return _projectGuid;
            }
        }

        public bool IsWebProject
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(IsWebProject));
                return ProjectHierarchy.IsWebProject();
            }
        }

        public string DisplayName => ProjectHierarchy.GetProjectName();

        public string ProjectDirectory
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(ProjectDirectory));
                return ProjectHierarchy.GetProjectDirectory();
            }
        }

        /// <summary>
        /// The solution wrapper is kept as given; VsSolutionWrapper passes itself here for each
        /// project it returns.
        /// </summary>
        public VsProjectWrapper(IServiceProvider serviceProvider, IVsHierarchy projectHierarchy, IVsSolutionWrapper solution)
        {
            ServiceProvider = serviceProvider;
            ProjectHierarchy = projectHierarchy;
            Solution = solution;
        }
    }
}
