// Stand-in for the project system core (Microsoft.VisualStudio.ProjectSystem), which no registry
// serves: the file nesting contracts, only the members that the parts call.
using System.Collections.Generic;

namespace Microsoft.VisualStudio.ProjectSystem.FileNesting
{
    /// <summary>
    /// A nesting rules file offered to Solution Explorer.
    /// </summary>
    public interface INestingProfileInfo
    {
        string Name { get; }

        string Path { get; }
    }

    /// <summary>
    /// Offers nesting rules files under a group name.
    /// </summary>
    public interface INestingProfilesProvider
    {
        string GroupName { get; }

        IEnumerable<INestingProfileInfo> GetProfiles();
    }
}
