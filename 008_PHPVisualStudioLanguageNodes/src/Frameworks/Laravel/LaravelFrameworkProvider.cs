using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    /// <summary>
    /// Provides <see cref="LaravelFramework"/> instance to resolve information about project.
    /// </summary>
    internal sealed class LaravelFrameworkProvider : IPhpFrameworkResolver
    {
        /// <summary>
        /// Returns a new framework object on every call, bound to the given project; nothing is
        /// cached here.
        /// </summary>
        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return new LaravelFramework(project);
        }
    }
}
