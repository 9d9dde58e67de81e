using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.OutputWindow;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Project
{
    public static class Utils
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int IdnToUnicode(
            uint dwFlags,
            [In][MarshalAs(UnmanagedType.LPWStr)] string lpIdnCharStr,
            int cchIdnChar,
            [Out] char[] lpUnicodeCharStr,
            int cchUnicodeChar);

        /// <summary>
        /// Returns the escaped absolute form of the URL, or the input unchanged when it cannot be
        /// parsed as an absolute URI.
        /// </summary>
        public static string SafeGetEncodedUrl(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                return uri.AbsoluteUri;
            }
            catch { return url; }  // defensive
        }

        /// <summary>
        /// Validates that the argument is not null, and throws an
        /// ArgumentNullException if it is.
        /// </summary>
        internal static void ArgumentNotNull(string/*!*/name, object value)
        {
            if (value == null) throw new ArgumentNullException(name);
        }

        /// <summary>
        /// Show an error message box with the supplied text.
        /// </summary>
        public static void ShowErrorMessage(IServiceProvider serviceProvider, string message)
        {
            string title = string.Empty;

            OLEMSGICON icon = OLEMSGICON.OLEMSGICON_CRITICAL;
            OLEMSGBUTTON buttons = OLEMSGBUTTON.OLEMSGBUTTON_OK;
            OLEMSGDEFBUTTON defaultButton = OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;

            VsShellUtilities.ShowMessageBox(serviceProvider, title, message, icon, buttons, defaultButton);
        }

        /// <summary>
        /// Appends further paramters to a url
        /// </summary>
        /// <param name="url">The url that needs to be modified</param>
        /// <param name="queryToAppend">
        /// The string that needs to be appended as a query. Example p1=v1
        /// </param>
        /// <returns>The new url with the appended query</returns>
        public static string AppendQueryToUrl(string url, string queryToAppend)
        {
            UriBuilder builder = new UriBuilder(url);
            // UriBuilder.Query keeps its leading '?', so a length of 1 or less means there is no
            // existing query. Substring(1) drops the '?', because assigning a value that starts
            // with '?' would double it on older frameworks.
            if (builder.Query != null && builder.Query.Length > 1)
            {
                builder.Query = builder.Query.Substring(1) + "&" + queryToAppend;
            }
            else
            {
                // An existing single '?' with nothing after it is replaced by the new query.
                builder.Query = queryToAppend;
            }
            return builder.Uri.ToString();
        }

        /// <summary>
        /// Appends further paramters to a url
        /// </summary>
        /// <param name="url">The url that needs to be modified</param>
        /// <param name="queryToAppend">
        /// The string that needs to be appended as a query. Example p1=v1
        /// </param>
        /// <returns>The new url with the appended query</returns>
        public static Uri AppendQueryToUrl(Uri url, string queryToAppend)
        {
            UriBuilder builder = new UriBuilder(url);
            if (builder.Query != null && builder.Query.Length > 1)
            {
                builder.Query = builder.Query.Substring(1) + "&" + queryToAppend;
            }
            else
            {
                builder.Query = queryToAppend;
            }
            return builder.Uri;
        }

        /// <summary>
        /// Asks and waits for user confirmation.
        /// </summary>
        public static bool PromptYesNoWarning(string message)
        {
            string caption;
            IVsUIShell vsUIshell = Services.IVsUIShell;
            vsUIshell.GetAppName(out caption);

            return VsShellUtilities.PromptYesNo(message, caption, OLEMSGICON.OLEMSGICON_WARNING, vsUIshell);
        }

        /// <summary>
        /// The pane is shown before writing because writing creates its content, which must exist
        /// before it can be activated.
        /// </summary>
        public static void OutputDebugMessage(string message)
        {
            // never log an empty message
            if (string.IsNullOrEmpty(message)) { return; }

            // we want to show the Debug pane, grab a reference to it
            IOutputPane pane = StandardOutputPane.Debug();

            // call show first because writing to the StandardOutputPane will cause the content
            // to be created which we need in order to call activate and set the focus
            pane.Show();

            // write our message to the log
            pane.WriteLine(message);
        }

        /// <summary>
        /// Checks whether a solution build is running.
        /// </summary>
        /// <returns>True if a build is running</returns>
        internal static bool IsSolutionBuilding()
        {
            // Stays 0, meaning not building, when the build manager service is unavailable.
            int buildManagerBusy = 0;
            IVsSolutionBuildManager sbm = Services.GetService<IVsSolutionBuildManager>();
            if (sbm != null)
            {
                sbm.QueryBuildManagerBusy(out buildManagerBusy);
            }

            return buildManagerBusy != 0;
        }

        /// <summary>
        /// Gets relative path for active document only if it lies inside given project path.
        /// </summary>
        /// <param name="projectPath">Path of current project which should contain the file.</param>
        /// <returns>Relative file path or null.</returns>
        internal static string GetActiveDocumentRelativePath(string projectPath)
        {
            EnvDTE.DTE dte = Services.DTE;
            try
            {
                EnvDTE.Document document = dte.ActiveDocument;
                if (document != null)
                {
                    var path = document.FullName;

                    if (path != null)
                    {
                        // The prefix test ignores case, as Windows paths do. One character past
                        // the trimmed root is skipped for the separator, and backslashes become
                        // slashes for use in a URL, e.g. "C:\p\web\a\b.php" under "C:\p\web" gives
                        // "a/b.php".
                        if (!string.IsNullOrEmpty(projectPath) && path.StartsWith(projectPath, StringComparison.CurrentCultureIgnoreCase))
                            return path.Substring(PathUtils.EnsureNoTrailingSlash(projectPath).Length + 1).Replace('\\', '/');
                    }
                }
            }
            catch { }

            return null;
        }

        public static string EnsureTrailingSlash(string str)
        {
            // Null and empty strings are returned unchanged; a string already ending in '/' or '\'
            // is not changed either.
            if (str != null && str.Length > 0)
            {
                var c = str[str.Length - 1];
                if (c != '/' && c != '\\')
                    str += "/";
            }

            return str;
        }

        /// <summary>
        /// Returns the URL unchanged when it parses as absolute and throws ArgumentException
        /// carrying the parse message otherwise.
        /// </summary>
        public static string ValidateAbsoluteUrl(string url)
        {
            try
            {
                new Uri(url, UriKind.Absolute);
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException(string.Format(Renvilia.VisualStudio.PHP.WebApplication.Resources.InvalidAddressUrl, url, ex.Message));
            }

            return url;
        }

        /// <summary>
        /// Shortens given URL by removing its root URL.
        /// </summary>
        /// <param name="mkUrl">Full URL. Must be absolute, no match found if it is relative or does not match given rootUrl.</param>
        /// <param name="rootUrl">Root URL. Must be full URL as well, e.g. "http://host:port/path". The same as the beggining of <paramref name="mkUrl"/>.</param>
        /// <param name="relUrl">The remained relative part of the given URL, not containing the root URL.</param>
        public static bool MakeRelativeToUrl(string/*!*/mkUrl, string/*!*/rootUrl, out string relUrl)
        {
            relUrl = null;

            // quick check first
            if (mkUrl.StartsWith(rootUrl, StringComparison.OrdinalIgnoreCase))
            {
                relUrl = mkUrl.Substring(rootUrl.Length);
                return true;
            }
            else if (mkUrl.Length < rootUrl.Length
              || !(mkUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || mkUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
               )
            {
                return false;
            }

            // try to decode IDN (International Domain Name) to Unicode host name
            try
            {
                Uri mkUri = new Uri(mkUrl);
                Uri rootUri = new Uri(rootUrl);

                if (mkUri.Scheme == rootUri.Scheme && mkUri.Port == rootUri.Port)
                {
                    string mkHost = IdnHostToUnicode(mkUri.Host);  // expands A-label (punycode)
                    string rootHost = IdnHostToUnicode(rootUri.Host);

                    if (mkHost.Equals(rootHost, StringComparison.OrdinalIgnoreCase)
                        && mkUri.LocalPath.StartsWith(rootUri.LocalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // In this second pass the remainder is taken from LocalPath, so it is
                        // unescaped and excludes any query or fragment, unlike the first pass.
                        relUrl = mkUri.LocalPath.Substring(rootUri.LocalPath.Length);
                        return true;
                    }
                }
            }
            catch (UriFormatException) { }

            // not found
            return false;
        }

        /// <summary>
        /// Converts A-label in punycode to Unicode.
        /// </summary>
        public static string IdnHostToUnicode(string/*!*/idnHost)
        {
            int sz = IdnToUnicode(0, idnHost, idnHost.Length, null, 0);

            if (sz > 0)
            {
                char[] hostArr = new char[sz];
                sz = IdnToUnicode(0, idnHost, idnHost.Length, hostArr, sz);
                if (sz > 0)
                    return new string(hostArr, 0, sz);
            }

            // fall back to the original host name
            return idnHost;
        }

        /// <summary>
        /// Returns false when the folder is missing and could not be created; any exception from
        /// creating it is swallowed.
        /// </summary>
        public static bool EnsureFolder(string folder)
        {
            bool exists = true;
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch
            {
                exists = false;
            }

            return exists;
        }
    }
}
