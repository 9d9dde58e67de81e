using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// The services of the loaded project that most parts need together: the project, its active
    /// configuration and the project system's threading.
    /// </summary>
    internal interface IUnconfiguredProjectCommonServices
    {
        IProjectThreadingService ThreadingService { get; }

        UnconfiguredProject Project { get; }

        ConfiguredProject ActiveConfiguredProject { get; }
    }
}
