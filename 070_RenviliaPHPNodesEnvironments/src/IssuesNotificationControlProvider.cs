using PHP.Project.Immutable;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Forms;

namespace Renvilia.PHP.Nodes.Environments
{
    #region IssuesNotificationUIProvider

    [Export(typeof(IPhpEnvironmentControlProvider))]
    [Name("PHP Issues Notification UI")]
    [Order(Before = "Default")]
    class IssuesNotificationControlProvider : IPhpEnvironmentControlProvider
    {
        #region IPhpEnvironmentControlProvider Members

        public Control CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            // Builds a fresh control on each call, passing both the environment and the settings
            // storage.
            return new IssuesNotificationControl(env, settings);
        }

        #endregion
    }

    #endregion
}
