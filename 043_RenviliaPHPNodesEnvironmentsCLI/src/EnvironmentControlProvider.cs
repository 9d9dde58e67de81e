/*
 * Maps an environment to its settings control by runtime type: PHP dev environments and CLI
 * environments each get their own panel, and any other type gets null.
 */
using System.ComponentModel.Composition;
using System.Windows.Forms;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    [Export(typeof(IPhpEnvironmentControlProvider))]
    [Name("Built-in PHP UI")]
    [Order(After = "Default")]
    class EnvironmentControlProvider : IPhpEnvironmentControlProvider
    {
        System.Windows.Forms.Control IPhpEnvironmentControlProvider.CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            if (env is PhpDevEnvironment)
            {
                return new PhpDevEnvironmentControl((PhpDevEnvironment)env, settings);
            }
            if (env is CliEnvironment)
            {
                return new CliEnvironmentControl((CliEnvironment)env, settings);
            }

            return null;
        }
    }

}
