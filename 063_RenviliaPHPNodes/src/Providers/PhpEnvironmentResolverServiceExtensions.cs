using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Providers
{
    public static class PhpEnvironmentResolverServiceExtensions
    {
        /// <summary>
        /// Gets the command line variant of the environment the project settings select, or <c>null</c>.
        /// Blocks until the environment is resolved.
        /// </summary>
        public static IPhpEnvironment ResolveCliEnvironment(this IPhpEnvironmentResolverService service, IProjectFolder project)
        {
            var id = service.ResolveId(project).WithCLI();
            return service.ResolveEnvironmentAsync(project, id).GetAwaiter().GetResult();
        }
    }
}
