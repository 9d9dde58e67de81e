// Stand-in: only the members that the project calls. The IDE's Application Insights tooling imports
// IAddApplicationInsightsProvider exports and calls them for a project of the exported type.
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.ApplicationInsights.Extensibility
{
    /// <summary>
    /// Kind of the cloud resource a project is hosted on.
    /// </summary>
    public enum ResourceType
    {
        HostWebProject,
    }

    /// <summary>
    /// What the IDE passes when Application Insights is added to or updated in a project.
    /// </summary>
    public interface IAddApplicationInsightsInfo
    {
        /// <summary>
        /// The project.
        /// </summary>
        IVsHierarchy Hierarchy { get; }

        /// <summary>
        /// Key of the Application Insights resource the project reports to.
        /// </summary>
        string InstrumentationKey { get; }
    }

    /// <summary>
    /// Adds Application Insights to projects of one project type.
    /// </summary>
    public interface IAddApplicationInsightsProvider
    {
        ResourceType ResourceType { get; }

        bool CanAddToProject(IVsHierarchy vsHierarchy);

        bool CanUpdateProject(IVsHierarchy vsHierarchy);

        Task AddToProject(IAddApplicationInsightsInfo info);

        Task UpdateProject(IAddApplicationInsightsInfo info);
    }
}
