/*
 * Returns a table's PHP environment id, or PhpEnvironmentId.Default when the table is null or
 * carries none.
 */
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    public static class PhpEnvironmentProjectExtensions
    {
        public static PhpEnvironmentId EnvironmentIdOrDefault(this ITables table)
            => (table as IHasPhpEnvironment)?.PhpEnvironmentId ?? PhpEnvironmentId.Default;
    }
}
