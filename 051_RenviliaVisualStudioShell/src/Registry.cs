using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Access to the IDE's own registry hive.
    /// </summary>
    public static class Registry
    {
        /// <summary>
        /// Path of the IDE's configuration hive below HKEY_CURRENT_USER, such as
        /// "Software\Microsoft\VisualStudio\17.0_1234abcd_Config".
        /// </summary>
        public static string LocalRegConfig
        {
            get
            {
                using (var root = VSRegistry.RegistryRoot(__VsLocalRegistryType.RegType_Configuration, false))
                {
                    var name = root.Name;
                    // RegistryKey.Name starts with the hive name, e.g. "HKEY_CURRENT_USER\".
                    return name.Substring(name.IndexOf('\\') + 1);
                }
            }
        }

        /// <summary>
        /// Path of the IDE's user settings hive below HKEY_CURRENT_USER, such as
        /// "Software\Microsoft\VisualStudio\17.0_1234abcd".
        /// </summary>
        public static string LocalRegUser
        {
            get
            {
                using (var root = VSRegistry.RegistryRoot(__VsLocalRegistryType.RegType_UserSettings, false))
                {
                    var name = root.Name;
                    return name.Substring(name.IndexOf('\\') + 1);
                }
            }
        }

        /// <summary>
        /// Reads a value of a key in the configuration hive; <paramref name="name"/> null reads the
        /// key's default value. Returns null when the key or the value does not exist.
        /// </summary>
        /// <param name="key">Path relative to the hive, e.g. @"\Packages\{guid}\".</param>
        public static object GetConfigRegistryValue(string key, string name)
        {
            using (var root = VSRegistry.RegistryRoot(__VsLocalRegistryType.RegType_Configuration, false))
            using (var subkey = root.OpenSubKey(key.Trim('\\'), false))
            {
                return subkey?.GetValue(name);
            }
        }

        /// <summary>
        /// Reads a value stored by <see cref="SetUserValue{T}"/> in the IDE's user settings hive;
        /// <paramref name="defaultValue"/> where it is missing or of another type.
        /// </summary>
        public static T GetUserValue<T>(string name, T defaultValue, out bool exists)
        {
            using (var root = VSRegistry.RegistryRoot(__VsLocalRegistryType.RegType_UserSettings, false))
            {
                var value = root?.GetValue(name);
                exists = value != null;
                return value is T typed ? typed : defaultValue;
            }
        }

        /// <summary>
        /// Stores a value in the IDE's user settings hive, kept across sessions.
        /// </summary>
        public static void SetUserValue<T>(string name, T value)
        {
            using (var root = VSRegistry.RegistryRoot(__VsLocalRegistryType.RegType_UserSettings, true))
            {
                root?.SetValue(name, value);
            }
        }

        /// <summary>
        /// Checks that the value <paramref name="name"/> of the user settings key <paramref name="key"/> is <paramref name="value"/>:
        /// returns true when it was; otherwise stores <paramref name="value"/> and returns false (so the caller's one-time work runs once per value).
        /// </summary>
        public static bool EnsureRegistryValue(string key, string name, int value)
        {
            using (var root = VSRegistry.RegistryRoot(__VsLocalRegistryType.RegType_UserSettings, true))
            using (var subkey = root?.CreateSubKey(key))
            {
                if (subkey == null)
                {
                    return false;
                }

                if (subkey.GetValue(name) is int current && current == value)
                {
                    return true;
                }

                subkey.SetValue(name, value);
                return false;
            }
        }
    }
}
