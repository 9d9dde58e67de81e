/*
 * Read-only helpers that pull the iisSettings global setting out of launch settings and expose its
 * IIS and IIS Express bindings through interfaces.
 */
using Renvilia.VisualStudio.ProjectSystem.Helpers;
using Microsoft.VisualStudio.ProjectSystem.Debug;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    internal static class ILaunchSettingsExtensions
    {
        const string SettingsName = "iisSettings";

        public static Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings IISSettings(this ILaunchSettings launchSettings)
        {
            // A null launchSettings, a missing entry or a value of another type all give null,
            // which the binding helpers pass on through the null-conditional operator.
            return launchSettings?.GetGlobalSetting(SettingsName) as Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings;
        }

        public static IServerBinding IISExpressBindings(this ILaunchSettings launchSettings)
        {
            return launchSettings.IISSettings()?.IISExpressBinding;
        }

        public static IServerBinding IISBindings(this ILaunchSettings launchSettings)
        {
            return launchSettings.IISSettings()?.IISBinding;
        }
    }
}
