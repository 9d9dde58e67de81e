/*
 * Gets the running environment's DTE object from the global service provider on every call, and
 * reads values under its per-user registry root, returning null when the key is missing or any
 * exception occurs.
 */
using System;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.OLE.Interop;


using EnvDTE;

namespace Renvilia.VisualStudio.Html
{
    static class ShellUtils
    {
        public static DTE DTE
        {
            get
            {
                return (DTE)Package.GetGlobalService(typeof(DTE));
            }
        }

        public static object GetDTERegistryValue(string key, string name)
        {
            try
            {
                using (RegistryKey vskey = Registry.CurrentUser.OpenSubKey(DTE.RegistryRoot + key))
                {
                    if (vskey != null)
                        return vskey.GetValue(name);
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
