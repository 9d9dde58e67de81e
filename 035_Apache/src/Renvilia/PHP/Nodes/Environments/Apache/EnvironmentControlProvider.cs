/*
 * Exports through MEF an Apache settings-control provider, ordered after the "Default" provider,
 * whose CreateControl returns null for every environment and settings storage.
 */
using System.ComponentModel.Composition;
using PHP.Project.Immutable;
using System.Windows.Forms;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.Apache
{
    [Export(typeof(IPhpEnvironmentControlProvider))]
    [Name("Apache Control")]
    [Order(After = "Default")]
    class EnvironmentControlProvider : IPhpEnvironmentControlProvider
    {
        Control IPhpEnvironmentControlProvider.CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            return null;
        }
    }
}
