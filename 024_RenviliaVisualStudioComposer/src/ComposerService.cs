using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Composer
{
    /// <summary>
    /// Composer support in the IDE; keeps the set of projects currently open in the solution.
    /// </summary>
    sealed class ComposerService : IComposerServiceInternal, IComposerService
    {
        readonly HashSet<IVsHierarchy> _projects = new HashSet<IVsHierarchy>();

        public void ProjectOpened(IVsHierarchy project)
        {
            lock (_projects) _projects.Add(project);
        }

        public void ProjectClosed(IVsHierarchy project)
        {
            lock (_projects) _projects.Remove(project);
        }

        public void AllProjectsClosed()
        {
            lock (_projects) _projects.Clear();
        }
    }
}
