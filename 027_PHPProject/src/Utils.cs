using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Renvilia.VisualStudio.Shell;

namespace PHP.Project
{
    internal static class Utils
    {
        /// <summary>
        /// Finds the executable associated to a file.
        /// </summary>
        /// <param name="lpFile">The file for which the executable is required.</param>
        /// <param name="lpDirectory">The initial directory in which the find operation will occur.</param>
        /// <param name="lpResult">The buffer where the path of the executable is returned. The buffer size should be MAX_PATH for this call to succeed.</param>
        /// <returns>A handle of the instance of the associated executable, or a handle to the default executable if no associated executable is found.</returns>
        [DllImport("shell32.dll", EntryPoint="FindExecutable")]
        public static extern IntPtr FindExecutable(string lpFile, string lpDirectory, [Out] StringBuilder lpResult);

        internal static void ArgumentNotNull(string name, object value)
        {
            if (null == value)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Shows an error message.
        /// </summary>
        /// <param name="serviceProvider">An <see cref="IServiceProvider"/> used to get an <see cref="IVsUIShell"/>.</param>
        /// <param name="message">The message to show.</param>
        public static void ShowErrorMessage(IServiceProvider serviceProvider, string message)
        {
            string title = string.Empty;
            OLEMSGICON icon = OLEMSGICON.OLEMSGICON_CRITICAL;
            OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_OK;
            OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;

            Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(serviceProvider, title, message, icon, buttons, defaultButton);
        }

        public static string AppendQueryToUrl(string url, string queryToAppend)
        {
            var uriBuilder = new UriBuilder(url);
            if (uriBuilder.Query != null && uriBuilder.Query.Length > 1)
            {
                uriBuilder.Query = uriBuilder.Query.Substring(1) + "&" + queryToAppend;
            }
            else
            {
                uriBuilder.Query = queryToAppend;
            }
            return uriBuilder.Uri.ToString();
        }

        public static bool PromptYesNoWarning(string message)
        {
            // Returns true only when the user picks Yes.
            var uiShell = (IVsUIShell)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(IVsUIShell));
            return Microsoft.VisualStudio.Shell.VsShellUtilities.PromptYesNo(
                message,
                Renvilia.VisualStudio.Resources.Product.PhpToolsForVs,
                OLEMSGICON.OLEMSGICON_WARNING,
                uiShell
            );
        }

        /// <summary>
        /// Returns a <see cref="Guid"/> associated with extension.
        /// </summary>
        /// <param name="extension">The extension to lookup. May contain leading dot.</param>
        /// <returns><see cref="Guid"/> of language service or <see cref="Guid.Empty"/> if not found.</returns>
        public static Guid FindLanguageService(string extension)
        {
            string serviceIdStr = null;

            try
            {
                // The extension is used verbatim as the subkey name; no dot is added or removed.
                string feKeyPath = string.Format(@"{0}\Languages\File Extensions\{1}", Renvilia.VisualStudio.Shell.Registry.LocalRegConfig, extension);
                using (RegistryKey feKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(feKeyPath, false))
                {
                    if (feKey != null)
                    {
                        serviceIdStr = feKey.GetValue(null) as string;
                    }
                }
            }
            catch
            {
            }

            Guid serviceId;
            // A missing key, a registry error, a non-string default value or text that is not a
            // GUID all give Guid.Empty.
            if (serviceIdStr == null ||
                !Guid.TryParse(serviceIdStr, out serviceId))
            {
                serviceId = Guid.Empty;
            }

            return serviceId;
        }

        /// <summary>
        /// Returns name of language service given its <see cref="Guid"/>.
        /// </summary>
        /// <param name="serviceGuid">The <see cref="Guid"/> of language service.</param>
        /// <returns>The name of the <see cref="Guid"/> or <c>null</c> if not found.</returns>
        public static string FindLanguageServiceName(Guid serviceGuid)
        {
            string serviceName = null;

            try
            {
                // Service keys are named by the braced GUID form, hence ToString("B"). A missing
                // key, a non-string Name or a registry error all give null.
                string serviceKeyPath = string.Format(@"{0}\Services\{1}", Renvilia.VisualStudio.Shell.Registry.LocalRegConfig, serviceGuid.ToString("B"));
                using (RegistryKey serviceKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(serviceKeyPath, false))
                {
                    if (serviceKey != null)
                    {
                        serviceName = serviceKey.GetValue("Name") as string;
                    }
                }
            }
            catch
            {
            }

            return serviceName;
        }
    }
}
