/*
 * Turns the optional PHP project lookup into a required one: GetPhpProject returns the PHP project
 * for an unconfigured project, or throws InvalidOperationException when none is found.
 */
using System;
using PHP.Project.Immutable;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem
{
    static class ProjectManagerServiceExtensions
    {
        public static IProject GetPhpProject(this IProjectManagerService projectManagerService,
            UnconfiguredProject project)
        {
            var phpProject = projectManagerService.TryGetProjectFromObject(project);
            // Null means no PHP project is associated with the object.
            if (phpProject == null)
            {
                throw new InvalidOperationException("(PHP) IProject is not available.");
            }

            return phpProject;
        }
    }
}
