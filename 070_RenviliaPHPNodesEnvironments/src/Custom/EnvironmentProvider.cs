/*
 * Registers two MEF exports for the custom environment. The control provider builds a settings
 * control only when it is given a CustomPhpEnvironment and returns null for any other environment.
 * The environment provider yields a single Custom host whose factory creates an environment for
 * the folder, using the runtime version stored in its settings.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Utilities;
using PHP.Project.Immutable;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using Renvilia.VisualStudio.Shell;
using System.Collections.Concurrent;
using Renvilia.PHP.Nodes.Environments.Config;
using System.Security.Permissions;

namespace Renvilia.PHP.Nodes.Environments.Custom
{
    #region Environment Control Provider

    [Export(typeof(IPhpEnvironmentControlProvider))]
    [Name("Custom PHP Server UI")]
    [Order(After = "Default")]
    internal class EnvironmentControlProvider : IPhpEnvironmentControlProvider
    {
        Control IPhpEnvironmentControlProvider.CreateControl(IPhpEnvironment env, IProjectSettingsStorage settings)
        {
            if (env is CustomPhpEnvironment)
            {
                return new CustomPhpEnvironmentControl((CustomPhpEnvironment)env, settings);
            }

            // unable to create control for the environment
            return null;
        }
    }

    #endregion

    #region Environment Provider

    /// <summary>
    /// Provides pre-existing environments.
    /// </summary>
    [Export(typeof(IPhpEnvironmentProvider))]
    internal class EnvironmentProvider : IPhpEnvironmentProvider
    {
        /// <summary>
        /// Each call yields exactly one host, and each run of its factory creates a fresh
        /// environment. A missing folder, settings object or stored version gives a null version,
        /// which the environment turns into 0.0.
        /// </summary>
        public IEnumerable<PhpHostEnvironments> GetHosts(IProjectFolder folder)
        {
            // Yields "Custom" environment //

            yield return new PhpHostEnvironments(
                ProjectProperties.KnownHost.Custom,
                async () => new CustomPhpEnvironment[]
                {
                        new CustomPhpEnvironment(folder, folder?.Settings?.GetProperty<Version>(ProjectProperties.RuntimeVersion)),
                },
                null);
        }
    }

    #endregion
}
