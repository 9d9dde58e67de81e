// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: what a project implements to start itself, written from the PHP project package's declarations.
namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>Starts a project, with or without the debugger.</summary>
    public interface IProjectLauncher
    {
        /// <summary>Starts the project; S_OK on success.</summary>
        int LaunchProject(bool debug);
    }
}
