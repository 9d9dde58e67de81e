/*
 * Exposes a PHP environment id that may be null.
 */
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    public interface IHasPhpEnvironment
    {
        PhpEnvironmentId? PhpEnvironmentId { get; }
    }
}
