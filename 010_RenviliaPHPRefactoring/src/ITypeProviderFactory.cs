using Renvilia.PHP.Nodes.Project;
using System.Threading.Tasks;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Contract for building a type provider per project or solution; creation is asynchronous, so
    /// callers await the provider.
    /// </summary>
    public interface ITypeProviderFactory
    {
        /// <summary>
        /// Creates a new instance of the <see cref="ITypeProvider"/> asynchronously.
        /// </summary>
        /// <param name="project">Project/Solution to analyze </param>
        Task<ITypeProvider> CreateTypeProviderAsync(IProject project);

    }
}
