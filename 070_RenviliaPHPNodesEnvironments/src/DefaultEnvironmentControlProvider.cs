/*
 * Exports the provider named "Default", which other providers order themselves before, and its
 * CreateControl returns null, so it adds no control for any environment.
 */
using PHP.Project.Immutable;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Forms;

namespace Renvilia.PHP.Nodes.Environments
{
    #region DefaultEnvironmentControlProvider

    [Export(typeof(IPhpEnvironmentControlProvider))]
    [Name("Default")]
    class DefaultEnvironmentControlProvider : IPhpEnvironmentControlProvider
    {
        #region IPhpEnvironmentControlProvider Members

        public Control CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            return null;
        }

        #endregion
    }

    #endregion
}
