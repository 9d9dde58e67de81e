using System.Windows.Forms;
using Renvilia.PHP.Nodes.Environments;

namespace PHP.Project.Immutable
{
    /// <summary>
    /// Defines a runtime component in the ToolsOptions dialog.
    /// Exported with extension <see cref="GetType()"/>.
    /// </summary>
    public interface IPhpEnvironmentControlProvider
    {
        /// <summary>
        /// Builds a settings control for the given environment; settings is the storage the control
        /// reads from and writes to.
        /// </summary>
        Control CreateControl(IPhpEnvironment env, Renvilia.PHP.Nodes.Project.IProjectSettingsStorage settings);
    }
}
