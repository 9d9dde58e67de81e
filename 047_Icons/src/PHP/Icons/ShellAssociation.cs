/*
 * Registers per-user file associations under HKEY_CURRENT_USER\Software\Classes. SetAssociation
 * first points each extension's default value at a progid, then UpdateProgId writes that progid's
 * description, default icon and open command. UpdateProgId reports through UpdateResult flags
 * whether it created the key or changed the icon or command. NotifyShellIconsChange tells the
 * shell that associations changed, but no registry method here calls it, so the caller must invoke
 * it afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32;

namespace PHP.Icons
{
    public static class ShellAssociation
    {
        /// <summary>
        /// Values combine, so a newly created key whose icon also changed yields KeyCreated |
        /// ValueUpdated, which is 3.
        /// </summary>
        [Flags]
        public enum UpdateResult
        {
            NoChange = 0x00000000,
            KeyCreated = 0x00000001,
            ValueUpdated = 0x00000002,
        }

        /// <summary>
        /// Notifies explorer that file association has changed in the Windows registry.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void NotifyShellIconsChange()
        {
            // Asks the shell to reload associations; both item pointers are zero because the event
            // concerns no particular item.
            SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0x0000 /* SHCNF_IDLIST */, IntPtr.Zero, IntPtr.Zero);
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static void SetAssociation(
            string[] extensions,
            string progid,
            string openWith,
            string parameters,
            string fileDescription,
            string iconFile = null,
            int iconIndex = 0)
        {
            // A null array skips straight to the progid update, so the progid is still written.
            if (extensions != null)
            {
                foreach (var extension in extensions)
                {
                    UpdateAssociation(extension, progid);
                }
            }
            UpdateProgId(progid, openWith, parameters, fileDescription, iconFile, iconIndex);
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static void UpdateAssociation(string extension, string progid)
        {
            // The extension must include its leading dot, as in ".ext"; otherwise an
            // ArgumentException with no message is thrown.
            if (String.IsNullOrEmpty(extension) || extension[0] != '.') throw new ArgumentException();
            if (String.IsNullOrEmpty(progid)) throw new ArgumentException();

            string associationKey = @"Software\Classes\" + extension;

            // remove the user's preferences for this extension (sort of a hacky way of doing this):
            Registry.CurrentUser.DeleteSubKeyTree(associationKey, false);

            // The earlier tree delete (false means a missing key is not an error) drops any other
            // values or subkeys, so the key is recreated holding only the progid.
            using (var associationHandle = Registry.CurrentUser.CreateSubKey(associationKey))
            {
                associationHandle.SetValue("", progid);
            }

            var choiceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension;

            // UserChoice holds Explorer's per-user pick for the extension; removing it lets the
            // Classes mapping written above apply. A missing FileExts key is simply skipped.
            var choiceHandle = Registry.CurrentUser.OpenSubKey(choiceKey, true);
            if (choiceHandle != null)
            {
                choiceHandle.DeleteSubKey("UserChoice", false);
                choiceHandle.Dispose();
                choiceHandle = null;
            }

        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static bool HasAssociation(string extension)
        {
            // Only tests that the extension key exists under HKCU, not its value or whether the
            // named progid exists; any exception reads as false.
            var cr = @"Software\Classes\" + extension;
            try
            {
                RegistryKey handle = Registry.CurrentUser.OpenSubKey(cr, false);
                if (handle != null)
                {
                    handle.Dispose();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static UpdateResult UpdateProgId(
           string progid,
           string openWith,
           string parameters,
           string fileDescription,
           string iconFile = null,
           int iconIndex = 0)
        {
            if (String.IsNullOrEmpty(progid)) throw new ArgumentNullException("progid");
            UpdateResult result = UpdateResult.NoChange;

            var cr = @"Software\Classes\" + progid;
            // This probe only decides the KeyCreated flag; CreateSubKey below opens or creates the
            // key either way.
            if (Registry.CurrentUser.OpenSubKey(cr) == null)
            {
                result |= UpdateResult.KeyCreated;
            }
            using (RegistryKey handle = Registry.CurrentUser.CreateSubKey(cr))
            {
                // Description changes never set ValueUpdated; a null description removes the
                // default value instead.
                if (fileDescription != null)
                {
                    handle.SetValue("", fileDescription);
                }
                else
                {
                    handle.DeleteValue("", false);
                }

                if (iconFile != null)
                {
                    using (var defaultIcon = handle.CreateSubKey("DefaultIcon"))
                    {
                        // For iconFile C:\x\a.ico and iconIndex 2 this gives "C:\x\a.ico",2 with
                        // the path quoted.
                        string iconValue = "\"" + iconFile + "\"," + iconIndex;
                        // Writes only on a real difference, so ValueUpdated means something
                        // actually changed.
                        if (!String.Equals(defaultIcon.GetValue("") as string, iconValue))
                        {
                            defaultIcon.SetValue("", iconValue);
                            result |= UpdateResult.ValueUpdated;
                        }
                    }
                }

                if (openWith != null)
                {
                    using (var shell = handle.CreateSubKey("shell"))
                    {
                        // For openWith php.exe and parameters -f this gives "php.exe" -f "%1"; the
                        // shell replaces %1 with the file path, and null parameters leave two
                        // spaces.
                        string commandValue = String.Format("\"{0}\" {1} \"%1\"", openWith, parameters);
                        // Creates or opens the shell\Open\Command chain in one expression.
                        using (var command = shell.CreateSubKey("Open").CreateSubKey("Command"))
                        {
                            if (!String.Equals(command.GetValue("") as string, commandValue))
                            {
                                command.SetValue("", commandValue);
                                result |= UpdateResult.ValueUpdated;
                            }
                        }
                    }
                }
            }

            // NoChange means the key existed and any supplied icon and command already matched.
            return result;
        }
    }
}
