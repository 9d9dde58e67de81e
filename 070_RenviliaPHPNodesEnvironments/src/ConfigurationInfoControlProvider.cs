/*
 * Exports through MEF a provider that builds a ConfigurationInfoControl for a given PHP
 * environment, ordered ahead of the provider named "Default".
 */
using PHP.Project.Immutable;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Forms;

namespace Renvilia.PHP.Nodes.Environments
{
    #region ConfigurationInfoUIProvider

    [Export(typeof(IPhpEnvironmentControlProvider))]
    [Name("PHP Configuration Info")]
    [Order(Before = "Default")]
    class ConfigurationInfoControlProvider : IPhpEnvironmentControlProvider
    {
        #region IPhpEnvironmentControlProvider Members

        public Control CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            // A new control is built on every call, and nothing is cached between calls.
            return new ConfigurationInfoControl(env, settings);
        }

        #endregion
    }

    #endregion
}
