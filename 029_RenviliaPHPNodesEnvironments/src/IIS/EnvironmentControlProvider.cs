/*
 * Creates the settings control for IIS environments: an environment deriving from
 * BaseIISEnvironment gets an IISEnvironmentControl bound to the settings storage, and any other
 * environment gets null.
 */
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Forms;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    [Export(typeof(global::PHP.Project.Immutable.IPhpEnvironmentControlProvider))]
    [Name("IIS PHP UI")]
    [Order(After = "Default")]
    internal class EnvironmentControlProvider : global::PHP.Project.Immutable.IPhpEnvironmentControlProvider
    {
        Control global::PHP.Project.Immutable.IPhpEnvironmentControlProvider.CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            var iisenv = env as BaseIISEnvironment;
            return iisenv != null ? new IISEnvironmentControl(iisenv, settings) : null;
        }
    }
}
