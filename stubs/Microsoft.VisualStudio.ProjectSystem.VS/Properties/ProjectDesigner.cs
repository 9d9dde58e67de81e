// Stand-in for the project system's Visual Studio layer (Microsoft.VisualStudio.ProjectSystem.VS), which no registry serves.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.ProjectSystem.VS.Properties
{
    /// <summary>
    /// Describes one page of the project designer.
    /// </summary>
    public interface IPageMetadata
    {
        string Name { get; }

        bool HasConfigurationCondition { get; }

        Guid PageGuid { get; }

        int PageOrder { get; }
    }

    /// <summary>
    /// Gives the project designer the pages it shows for a project.
    /// </summary>
    public interface IVsProjectDesignerPageProvider
    {
        Task<IReadOnlyCollection<IPageMetadata>> GetPagesAsync();
    }
}
