/*
 * Reads and edits the iisSettings entry in a writable launch settings GlobalSettings dictionary.
 * The getters and setters work on the stored IISSettings object in place and report false or null
 * when it is absent; only the two Ensure methods create it. Those fill missing pieces in order,
 * settings object, then binding, then application URL, and return whether they added something.
 */
using Renvilia.VisualStudio.ProjectSystem.Helpers;
using Microsoft.VisualStudio.ProjectSystem.Debug;

namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    internal static class IWritableLaunchSettingsExtensions
    {
        public static Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings IISSettings(this IWritableLaunchSettings launchSettings)
        {
            // Only an entry under this exact key that is an IISSettings counts; any other value
            // yields null as if absent.
            if (launchSettings.GlobalSettings.TryGetValue("iisSettings", out var value))
            {
                if (value is Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings settings)
                {
                    return settings;
                }
            }

            return null;
        }

        public static ServerBinding IISExpressBindings(this IWritableLaunchSettings launchSettings)
        {
            return launchSettings.IISSettings()?.IISExpressServerBinding;
        }

        public static ServerBinding IISBindings(this IWritableLaunchSettings launchSettings)
        {
            return launchSettings.IISSettings()?.IISServerBinding;
        }

        public static bool WindowsAuthentication(this IWritableLaunchSettings launchSettings)
        {
            // Missing settings read as false, the same as DefaultWindowsAuth.
            return launchSettings.IISSettings()?.WindowsAuthentication ?? false;
        }

        /// <summary>
        /// Mutates the stored object directly; returns false and writes nothing when no iisSettings
        /// entry exists, since the setters never create one.
        /// </summary>
        public static bool SetWindowsAuthentication(this IWritableLaunchSettings launchSettings, bool value)
        {
            var iisSettings = launchSettings.IISSettings();
            if (iisSettings != null)
            {
                iisSettings.WindowsAuthentication = value;
                return true;
            }

            return false;
        }

        public static bool AnonymousAuthentication(this IWritableLaunchSettings launchSettings)
        {
            // Missing settings read as false here, while a newly created IISSettings starts with
            // anonymous authentication true.
            return launchSettings.IISSettings()?.AnonymousAuthentication ?? false;
        }

        public static bool SetAnonymousAuthentication(this IWritableLaunchSettings launchSettings, bool value)
        {
            var iisSettings = launchSettings.IISSettings();
            if (iisSettings != null)
            {
                iisSettings.AnonymousAuthentication = value;
                return true;
            }

            return false;
        }

        public static bool EnsureIISExpressSettings(this IWritableLaunchSettings launchSettings, ISocketUtilities socketUtils)
        {
            // Becomes true when any of the three steps below adds something; settings that already
            // hold a binding with a URL are left untouched and give false.
            var result = false;

            var iisSettings = launchSettings.IISSettings();

            if (iisSettings == null)
            {
                iisSettings = new Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings();
                // Storing the new object in GlobalSettings makes the later steps and later
                // IISSettings() calls see this same instance.
                launchSettings.GlobalSettings["iisSettings"] = iisSettings;
                result = true;
            }

            if (iisSettings.IISExpressServerBinding == null)
            {
                iisSettings.IISExpressServerBinding = new ServerBinding();
                result = true;
            }

            // create an applicationUrl if it's missing
            if (string.IsNullOrWhiteSpace(iisSettings.IISExpressServerBinding.ApplicationUrl))
            {
                int port = socketUtils.GetNextAvailablePort();
                iisSettings.IISExpressServerBinding.ApplicationUrl = string.Format("http://localhost:{0}/", port);
                result = true;
            }

            return result;
        }

        public static bool EnsureIISSettings(this IWritableLaunchSettings launchSettings, string projectName)
        {
            // Becomes true only when the settings object or the IIS binding is created; filling in
            // the URL alone does not change it.
            var result = false;

            var iisSettings = launchSettings.IISSettings();

            if (iisSettings == null)
            {
                iisSettings = new Renvilia.VisualStudio.ProjectSystem.IISSettings.IISSettings();
                launchSettings.GlobalSettings["iisSettings"] = iisSettings;
                result = true;
            }

            if (iisSettings.IISServerBinding == null)
            {
                iisSettings.IISServerBinding = new ServerBinding();
                result = true;
            }

            // create an applicationUrl if it's missing
            if (string.IsNullOrWhiteSpace(iisSettings.IISServerBinding.ApplicationUrl))
            {
                iisSettings.IISServerBinding.ApplicationUrl = "http://localhost/" + projectName;
            }

            return result;
        }
    }
}
