/*
 * Supplies references only to projects with no project directory, such as the miscellaneous files
 * project, and lists every other solution project that has a directory. The nested collection
 * subscribes to the solution's project added and removed events when it is built, and Dispose
 * removes the same two handlers. Each of those events re-raises ReferencesChanged. References is
 * not cached: it is recomputed from the solution on every enumeration.
 */
namespace PHP.VisualStudio.Language.Nodes.Project
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Shell.Interop;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Providers;
    using Renvilia.VisualStudio.Shell;

    /// <summary>
    /// Contributes references to other projects to the miscellaneous files project.
    /// </summary>
    [Export(typeof(IReferencesProvider))]
    public sealed class AllProjectsForMiscProvider : IReferencesProvider
    {
        IProjectReferences IReferencesProvider.GetReferences(IProject project)
        {
            ExceptionUtils.ThrowIfNull(project);
            // A null or empty ProjectDir is the only test that selects a project. Any project with
            // a directory gets null, so this provider contributes nothing to it.
            if (string.IsNullOrEmpty(project.ProjectDir))
            {
                return new AllProjects(project);
            }

            return null;
        }

        private sealed class AllProjects : IProjectReferences
        {
            private readonly IProject _project;

            public AllProjects(IProject project)
            {
                _project = project;
                // These handlers hold this instance on the shared solution hierarchy until Dispose
                // removes them.
                SolutionHierarchy sol = SolutionHierarchy.GetInstance();
                sol.ProjectAdded += Solution_ProjectAdded;
                sol.ProjectRemoved += Solution_ProjectRemoved;
            }

            private void Solution_ProjectRemoved(object sender, ProjectEvent e)
            {
                ProjectsChanged();
            }

            private void Solution_ProjectAdded(object sender, ProjectEvent e)
            {
                ProjectsChanged();
            }

            public IEnumerable<IReference> References
            {
                get
                {
                    SolutionHierarchy sol = SolutionHierarchy.GetInstance();
                    foreach (var pair in sol.Projects)
                    {
                        // This excludes the owning project and any other directory-less project,
                        // so two such projects never list each other.
                        if (pair.Value != _project && !string.IsNullOrEmpty(pair.Value.ProjectDir))
                        {
                            yield return pair.Value;
                        }
                    }
                }
            }

            private void ProjectsChanged()
            {
                // Both added and removed events funnel here. The event args carry the owning
                // project, not the project that was added or removed.
                GuardedOperations.RaiseEvent(this, ReferencesChanged, new RefrencesChangedEventArgs(_project));
            }

            public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;

            public void Dispose()
            {
                SolutionHierarchy sol = SolutionHierarchy.GetInstance();
                sol.ProjectAdded -= Solution_ProjectAdded;
                sol.ProjectRemoved -= Solution_ProjectRemoved;
            }
        }
    }
}
