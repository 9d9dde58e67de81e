using System.Collections.Generic;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Providers
{
    /// <summary>
    /// Lists the hosts (and their environments) a project can run in. Exported through MEF.
    /// </summary>
    public interface IPhpEnvironmentProvider
    {
        IEnumerable<PhpHostEnvironments> GetHosts(IProjectFolder folder);
    }

    /// <summary>
    /// Proposes the environment of a project that has none set. Exported through MEF, ordered.
    /// </summary>
    public interface IDefaultPhpEnvironmentProvider
    {
        /// <summary>
        /// The proposed environment, or <c>null</c>.
        /// </summary>
        PhpEnvironmentId? GetDefaultId(IProjectFolder folder);
    }

    /// <summary>
    /// Lists the PHP executables found on the machine. Exported through MEF.
    /// </summary>
    public interface IPhpExecutableProvider
    {
        IEnumerable<PhpExecutable> GetExecutables();
    }
}
