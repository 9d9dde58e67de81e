// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: finding the framework's project node behind an automation project, written from the PHP
// project package's calls.
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    public static class ProjectExtensions
    {
        /// <summary>
        /// The project node of the automation project, when the project is one of this framework;
        /// otherwise null.
        /// </summary>
        public static CommonProjectNode GetCommonProject(this EnvDTE.Project project)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (project == null)
            {
                return null;
            }
            var solution = ServiceProvider.GlobalProvider.GetService(typeof(SVsSolution)) as IVsSolution;
            if (solution != null && ErrorHandler.Succeeded(solution.GetProjectOfUniqueName(project.UniqueName, out IVsHierarchy hierarchy)))
            {
                return hierarchy as CommonProjectNode;
            }
            return null;
        }
    }
}
