using System.Collections.Generic;
using Renvilia.PHP.Nodes.LanguageServer;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Providers
{
    /// <summary>
    /// Provides the language servers to start for a project (exported through MEF).
    /// </summary>
    public interface ILanguageServerResolver
    {
        /// <summary>
        /// Gets the language servers for the project; <paramref name="projectOrNull"/> is <c>null</c> outside of a project.
        /// </summary>
        IEnumerable<ILanguageServerDefinition> Resolve(IProject projectOrNull);
    }
}
