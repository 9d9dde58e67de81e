using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// Gets the environment of the given id for the project, or <c>null</c>. Blocks until it is resolved.
        /// </summary>
        public static IPhpEnvironment ResolveEnvironment(this IPhpEnvironmentResolverService service, IProjectFolder project, PhpEnvironmentId id)
            => service.ResolveEnvironmentAsync(project, id).GetAwaiter().GetResult();

        /// <summary>
        /// Gets the environments of every host the provider lists for the folder. Blocks until they are listed.
        /// </summary>
        public static IEnumerable<IPhpEnvironment> GetEnvironments(this IPhpEnvironmentProvider provider, IProjectFolder folder)
            => provider.GetHosts(folder).SelectMany(host => host.GetEnvironmentsAsync().GetAwaiter().GetResult());
    }
}
