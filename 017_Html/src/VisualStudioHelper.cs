/*
 * Gets the Visual Studio automation object from the shell's global services and reads a
 * current-user registry value under its registry root plus a subkey, returning null if the key is
 * missing or any step throws.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

internal static class VisualStudioHelper
{
    public static EnvDTE.DTE GetDte()
    {
        return (EnvDTE.DTE)Package.GetGlobalService(typeof(EnvDTE.DTE));
    }

    public static object ReadRegistryValue(string subKey, string name)
    {
        try
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(GetDte().RegistryRoot + subKey);
            if (key != null)
            {
                using (key)
                {
                    return key.GetValue(name);
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
