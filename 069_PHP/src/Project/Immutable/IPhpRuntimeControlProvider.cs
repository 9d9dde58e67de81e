using Renvilia.PHP.Nodes.Environments;
using System;
using System.Windows.Forms;

namespace PHP.Project.Immutable
{
    /// <summary>
    /// Defines a runtime component in the ToolsOptions dialog.
    /// Exported with extension <see cref="GetType()"/>.
    /// </summary>
    public interface IPhpRuntimeControlProvider
    {
        /// <summary>
        /// Like the environment provider, but keyed by environment type and runtime version instead
        /// of an environment instance.
        /// </summary>
        Control CreateControl(EnvironmentType env, string runtime, Version runtimeVersion, Renvilia.PHP.Nodes.Project.IProjectSettingsStorage settings);
    }
}
