using System.Threading.Tasks;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Loads the web tool packages (package managers, task runner) that the open solution needs.
    /// </summary>
    internal interface IWebPackageLoader
    {
        Task EnsureRequiredPackagesAsync();
    }
}
