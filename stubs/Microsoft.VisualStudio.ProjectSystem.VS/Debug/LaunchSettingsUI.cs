// Stand-in for the project system's Visual Studio layer (Microsoft.VisualStudio.ProjectSystem.VS),
// which no registry serves: the launch page contract, only the members that the parts call.
using System.Windows.Controls;

namespace Microsoft.VisualStudio.ProjectSystem.Debug
{
    /// <summary>
    /// Adds a launch kind (command name) to the launch page, with its own controls.
    /// </summary>
    public interface ILaunchSettingsUIProvider
    {
        string CommandName { get; }

        string FriendlyName { get; }

        UserControl CustomUI { get; }

        void ProfileSelected(IWritableLaunchSettings curSettings);

        bool ShouldEnableProperty(string propertyName);
    }
}
