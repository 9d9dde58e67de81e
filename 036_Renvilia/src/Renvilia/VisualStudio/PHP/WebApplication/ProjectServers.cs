using PHP.VisualStudio.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    #region CustomServer

    /// <summary>
    /// CustomUrl webserver implementation. A Custom Server is a webserver that is already setup by the user.
    /// The CustomServer uses systray to obtain the server's process ID.
    /// </summary>
    internal class CustomServer : IProjectServer
    {
        /// <summary>
        /// Systray process. Null when the custom server wasn't started yet - e.g. we haven't retrieved its process PID yet.
        /// </summary>
        private System.Diagnostics.Process process;

        /// <summary>
        /// Custom server root Url.
        /// </summary>
        private readonly string serverUrl;

        /// <summary>
        /// Project associated with the server.
        /// </summary>
        private readonly PWAProject project;

        /// <summary>
        /// Mutex used to exit the systray.
        /// </summary>
        private Mutex systrayCloseMutex = null;

        public CustomServer(PWAProject project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            this.project = project;
            serverUrl = PHPProjectPropertiesHelper.GetCustomServerUrlProperty(project);
            if (string.IsNullOrEmpty(serverUrl))
            {
                throw new ArgumentException("Custom server URL was not specified in project properties!");
            }
        }

        /// <summary>
        /// Closes the systray even when the owner never called Close.
        /// </summary>
        ~CustomServer()
        {
            Close();
        }

        #region IProjectServer Members
        public string RootUrl
        {
            get { return serverUrl; }
        }

        public KillOnStop KillOnStop
        {
            get { return KillOnStop.None; }
        }

        public bool CanBeReused()
        {
            // Reused only while the project still selects a custom server and the URL compares
            // equal ignoring case in the current culture.
            return PHPProjectPropertiesHelper.GetDebugServerProperty(project) == ServerEnum.Custom
                && serverUrl.Equals(PHPProjectPropertiesHelper.GetCustomServerUrlProperty(project), StringComparison.CurrentCultureIgnoreCase);
        }

        public void Close()
        {
            if (systrayCloseMutex != null)
            {
                // close the systray by signaling the mutex
                try
                {
                    // ReleaseMutex throws unless the calling thread owns the mutex. The catch and
                    // the finally make sure the field is cleared either way.
                    systrayCloseMutex.ReleaseMutex();
                    systrayCloseMutex.Dispose();
                }
                catch
                {
                }
                finally
                {
                    systrayCloseMutex = null;
                }
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public int EnsureProcessID()
        {
            // The lock makes sure concurrent callers start at most one systray. Close runs first
            // so an exited systray's mutex is released before a new one is handed out.
            lock (this)
            {
                if (process == null || process.HasExited)
                {
                    // close the systray if this server was already started
                    Close();

                    // start the process 
                    process = ProjectServerHelpers.StartSystray(serverUrl, /*useCurrentProcessForHostProcess*/0, out systrayCloseMutex);
                }
            }
            // Read outside the lock, so a Close or a restart on another thread could swap process
            // between the lock and this line.
            return process.Id;
        }

        public DebuggerState EnsureDebug()
        {
            return DebuggerState.OK;
        }

        #endregion
    }

    #endregion

    static class IISConfigurationHelper
    {
        public const string IISExpressProcessName = "iisexpress";
        public const string IISExpressExe = "iisexpress.exe";
        public const string phpexe = "php.exe";
        public const string phpcgiexe = "php-cgi.exe";

        public static string GetIISExpressExe(this IISServerConfiguration server)
        {
            string exe = null;

            if (server != null)
            {
                // Null is returned both for a null server and when the install folder has no
                // iisexpress.exe, so callers test only for null.
                exe = System.IO.Path.Combine(server.Version.InstallPath, IISExpressExe);
                if (!File.Exists(exe))
                {
                    exe = null;
                }
            }

            return exe;
        }

        /// <summary>
        /// Ensures IIS binding for given web root path.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="oldProjectUrl">URL of the project before update. May be null.</param>
        /// <param name="projectUrl">New URL of the project.</param>
        /// <param name="rootPath">The root path.</param>
        /// <param name="siteNameSuggestion">The site name suggestion.</param>
        /// <param name="quiet">if set to <c>true</c> [quiet].</param>
        /// <returns>Site configuration.</returns>
        public static CreateVirtualDirectoryHelper.SiteInfo EnsureIISBinding(this IISServerConfiguration server, string oldProjectUrl, string projectUrl, string rootPath, string siteNameSuggestion, bool quiet)
        {
            if (projectUrl == null) throw new ArgumentNullException("projectUrl");
            if (rootPath == null) throw new ArgumentNullException("rootPath");
            // The web root must exist before a virtual directory can point at it.
            if (!Directory.Exists(rootPath)) throw new ArgumentException("rootPath");

            CreateVirtualDirectoryHelper.SiteInfo site = null;
            var helper = server.CreateVirtualDirectoryHelper(projectUrl, rootPath, siteNameSuggestion);

            // Gets the virtual directory data.
            if (!helper.VirtualDirectoryExits(out site))
            {
                // should we ask user?
                if (!quiet && !global::PHP.Project.Utils.PromptYesNoWarning(string.Format(Resources.AskConfigureIisExpressBinding, projectUrl, siteNameSuggestion)))
                    return null;

                // configure the selected server with the project URL
                site = helper.CreateVirtualDirectory();
            }

            return site;
        }

        /// <summary>
        /// Ensures the php interpreter install - that php-cgi.exe from the project is registered as the server's php.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="project">The project.</param>
        /// <param name="quiet">if set to <c>true</c> [quiet].</param>
        /// <param name="throws">if set to <c>true</c> [throws] the occure exception in the method call.</param>
        /// <returns><c>true</c> on success.</returns>
        public static bool EnsurePHPInstall(this IISServerConfiguration server, PWAProject project, bool quiet, bool throws)
        {
            if (server == null) throw new ArgumentNullException("server");
            if (project == null) throw new ArgumentNullException("project");

            // check php interpreter.
            string phpExe;
            string defaultPhpInterpreterDirectory = ProjectServerHelpers.GetDefaultPhpInterpreterDirectory(project);
            // Needs php-cgi.exe in the project's default interpreter folder. If it is missing the
            // method returns false even when throws is set.
            if (defaultPhpInterpreterDirectory == null ||
                !File.Exists(phpExe = Path.Combine(defaultPhpInterpreterDirectory, phpcgiexe)))
            {
                return false;
            }

            // install interpreter on the server
            try
            {
                server.InstallPHP(phpExe, true);

                // show php config issues
                var issues = server.GetConfigIssues();
                // Config issues are shown only when not quiet; in quiet mode they are left
                // unreported.
                if (!quiet && issues != null && issues.Count > 0)
                {
                    PhpConfiguration.ShowIssues(Shell.MainWinWrapper.DTEWindow, server);
                }
            }
            catch
            {
                // throws decides whether a failed install reaches the caller as an exception or as
                // false.
                if (throws) throw;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// helper class uses for IIS Express
    /// </summary>
    class IISExpressHelper
    {
        /// <summary>
        /// Get switch value from command line.
        /// </summary>
        /// <param name="commandLineSwitch">switch name in command line.</param>
        /// <param name="line">command line.</param>
        /// <returns>switch value if success else null.</returns>
        private static string GetSwitchFromCommandLine(string commandLineSwitch, string line)
        {
            string result = null;
            // The command line is lower-cased before searching, so switches match any case but the
            // values come back lower-cased. Callers compare site names in lower case for this
            // reason.
            string _commandLine = line.ToLowerInvariant();

            if (_commandLine.Contains(commandLineSwitch))
            {
                int startIndex = _commandLine.IndexOf(commandLineSwitch, StringComparison.OrdinalIgnoreCase);
                startIndex += commandLineSwitch.Length;
                string subStr = _commandLine.Substring(startIndex);

                bool isStartColon = subStr.StartsWith("\"", StringComparison.OrdinalIgnoreCase);

                // A quoted value runs to the next quote, so /site:"My Site" gives my site. With no
                // closing quote IndexOf gives -1, lastIndex becomes -2 and Substring throws.
                if (isStartColon)
                {
                    if (subStr.Length > 1)
                    {
                        int lastIndex = (subStr.IndexOf('"', 1)) - 1;
                        result = subStr.Substring(1, lastIndex);
                    }
                }
                else if (subStr.Contains(" "))
                {
                    // An unquoted value ends at the first space, so /siteid:3 /systray gives 3.
                    result = subStr.Substring(0, subStr.IndexOf(" ", StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    result = subStr;
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the worker process command line arguments to get the site id.
        /// </summary>
        /// <param name="workerProcessCommandLine"></param>
        /// <returns></returns>
        public static string GetSiteIdFromCommandLine(string workerProcessCommandLine)
        {
            // The slash form is tried first; the dash form is the fallback when the slash form is
            // missing or empty.
            string siteId = GetSwitchFromCommandLine("/siteid:", workerProcessCommandLine);
            if (string.IsNullOrEmpty(siteId))
            {
                return GetSwitchFromCommandLine("-siteid:", workerProcessCommandLine);
            }
            return siteId;
        }

        /// <summary>
        /// Parses the worker process command line arguments to get the sitename.
        /// </summary>
        /// <param name="workerProcessCommandLine"></param>
        /// <returns></returns>
        public static string GetSiteNameFromCommandLine(string workerProcessCommandLine)
        {
            string siteName = GetSwitchFromCommandLine("/site:", workerProcessCommandLine);
            if (string.IsNullOrEmpty(siteName))
            {
                return GetSwitchFromCommandLine("-site:", workerProcessCommandLine);
            }
            return siteName;
        }

        /// <summary>
        /// Gets the command line arguments for the process.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <returns></returns>
        public static string GetProcessCommandLine(int processId)
        {
            string commandLineString = string.Empty;
            try
            {
                // processId is an int, so only digits go into the WQL query.
                string strQuery = "Select CommandLine from Win32_Process Where ProcessID = '" +
                                      processId + "'";

                using (System.Management.ManagementObjectSearcher objManagClassSearch =
                  new System.Management.ManagementObjectSearcher(new System.Management.ObjectQuery(strQuery)))
                {
                    var resObjColch = objManagClassSearch.Get();

                    if (resObjColch.Count == 0)
                    {
                        return commandLineString;
                    }
                    using (var resObjColchEnum = resObjColch.GetEnumerator())
                    {
                        if (resObjColchEnum.MoveNext())
                        {
                            // If the CommandLine property is null, ToString throws and the catch
                            // returns an empty string. An empty result therefore means the process
                            // or its command line could not be read.
                            commandLineString = resObjColchEnum.Current["CommandLine"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // throw away all exceptions we are not much interested 
            }

            return commandLineString;
        }

        /// <summary>
        /// Stops the iis express process.
        /// </summary>
        /// <param name="siteId">site id</param>
        /// <param name="siteName">site name</param>
        public static void StopIISExpressProcessForTheSite(int siteId, string siteName)
        {
            try
            {
                // Only the iisexpress process that runs this exact site id and name is killed, so
                // other sites hosted in IIS Express keep running.
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(IISConfigurationHelper.IISExpressProcessName, "."))
                {
                    string commandLine = GetProcessCommandLine(p.Id);
                    if (!string.IsNullOrEmpty(commandLine))
                    {
                        string commandLineSiteId = GetSiteIdFromCommandLine(commandLine);
                        string commandLineSiteName = GetSiteNameFromCommandLine(commandLine);

                        int commandLineIntSiteId = 0;
                        if (int.TryParse(commandLineSiteId, out commandLineIntSiteId)
                            && (commandLineIntSiteId == siteId))
                        {
                            // We need to test the site name since site ids are numeric and increase based on what projects you open 
                            // and since we are not a web server we won't last that long to have site ids collide (within the int range)
                            if (commandLineSiteName == siteName.ToLower())
                            {
                                p.Kill();
                            }
                        }
                    }
                }
            }
            catch
            {
                // do nothing
            }
        }

    }

    /// <summary>
    /// Project server implementation encapsulating IIS Express server.
    /// </summary>
    internal sealed class IISExpressServer : IProjectServer
    {
        /// <summary>
        /// The path to the project web root.
        /// </summary>
        private readonly string webRootPath;
        /// <summary>
        /// The project URL.
        /// </summary>
        private readonly string projectUrl;
        /// <summary>
        /// The project owner.
        /// </summary>
        private readonly PWAProject project;
        /// <summary>
        /// Path to the directory of a PHP interpreter.
        /// </summary>
        private readonly string phpDir;
        /// <summary>
        /// Service process for the server.
        /// </summary>
        private Process process;
        /// <summary>
        /// The information about the virtual directory created using IIS Express site and project web root.
        /// </summary>
        private CreateVirtualDirectoryHelper.SiteInfo site;

        /// <summary>
        /// The site name is quoted so names containing spaces survive GetSwitchFromCommandLine
        /// parsing.
        /// </summary>
        const string CmdArgsFormat = "/site:\"{0}\" /siteid:{1} /systray:true";

        /// <summary>
        /// ctor
        /// </summary>
        public IISExpressServer(PWAProject project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            this.project = project;

            // Web root is the root folder of the project
            webRootPath = project.ProjectFolder;

            // get url, use IIS Express default if no set
            bool isDefault;
            projectUrl = PHPProjectPropertiesHelper.GetIISProjectUrlProperty(project, out isDefault);

            // site name is the PHP project name
            site = new CreateVirtualDirectoryHelper.SiteInfo(Path.GetFileNameWithoutExtension(project.Url), -1);

            // get path of the PHP interpreter
            phpDir = ProjectServerHelpers.GetDefaultPhpInterpreterDirectory(project);
            if (phpDir == null)
            {
                throw new ProjectServerException(Resources.iisexpressNoPhpException, DebuggerState.NotInstalledOrBroken);
            }

            // Store the default url value in the project properties, so can be changed by user later to select alternative url.
            if (isDefault)
            {
                // The default URL is written to the project properties before it is validated
                // below.
                PHPProjectPropertiesHelper.TrySetIISProjectUrlProperty(project, projectUrl);
            }

            // validate URL
            Uri uri;
            if (projectUrl == null || !Uri.TryCreate(projectUrl, UriKind.Absolute, out uri))
            {
                throw new ArgumentException(Resources.iisexpressInvalidProjectUrl);
            }
        }

        #region IProjectServer implementation

        public string RootUrl
        {
            get { return projectUrl; }
        }

        public KillOnStop KillOnStop
        {
            get { return KillOnStop.Myself; }
        }

        /// <summary>
        /// Determines if this server can be reused (as opposed to stopping and starting a new instance).
        /// Used by PWAProject.
        /// </summary>
        public bool CanBeReused()
        {
            bool isIisExpressDefaultUrl;
            // Every value cached in the constructor must still match the project's properties,
            // otherwise the owner builds a new server. The URL comparison is case-sensitive, while
            // the folder comparison is not.
            return
                PHPProjectPropertiesHelper.GetDebugServerProperty(project) == ServerEnum.IISExpress &&
                phpDir == ProjectServerHelpers.GetDefaultPhpInterpreterDirectory(project) &&
                webRootPath.Equals(project.ProjectFolder, StringComparison.CurrentCultureIgnoreCase) &&
                projectUrl.Equals(
                    PHPProjectPropertiesHelper.GetIISProjectUrlProperty(project, out isIisExpressDefaultUrl),
                    StringComparison.CurrentCulture);
        }

        [PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public void Close()
        {
            try
            {
                lock (this)
                {
                    if (process != null && !process.HasExited)
                    {
                        // Kill can throw, for example when the process exits during the call; the
                        // catch ignores it and the finally always clears the reference.
                        process.Kill();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                process = null;
            }
        }

        /// <summary>
        /// Ensures the IIS Express process is running for project and returns its process Id
        /// to be used for debugging etc.
        /// </summary>
        /// <returns>The process ID of the IIS Express process corresponding to the project.</returns>
        [PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public int EnsureProcessID()
        {
            lock (this)
            {
                // start the process if not started yet or exited
                if (process == null || process.HasExited)
                {
                    // Binding the site and installing PHP happen before the start, so site.Id
                    // holds the real id by the time it is used on the next lines.
                    string iisExePath = EnsureServerAndSite().GetIISExpressExe();
                    if (iisExePath == null)
                    {
                        throw new Exception(Resources.iisexpressNotFoundException);
                    }
                    // Removes any leftover process that still runs this site, so the new process
                    // can take the binding.
                    IISExpressHelper.StopIISExpressProcessForTheSite(site.Id, site.Name);
                    var outputHandler = new IISExpressOutputHandler();
                    process = ProjectServerHelpers.StartServerProcess(
                        iisExePath, GetCommandlineArguments(site.Name, site.Id),
                        outputHandler.StandardOutputHandler, outputHandler.ErrorOutputHandler);
                    try
                    {
                        // If startup fails, the half-started process is killed before the error is
                        // passed up to the caller.
                        outputHandler.WaitForStartup(process);
                    }
                    catch
                    {
                        Close();
                        throw;
                    }
                }
            }

            // Read outside the lock, the same way as in CustomServer.
            return process.Id;
        }

        #endregion

        /// <summary>
        /// Ensures server (IISExpress) and configures site for the project.
        /// </summary>
        /// <returns>Instance of IISExpress server configured for our PHP interpreter and our PHP web site.</returns>
        private IISServerConfiguration EnsureServerAndSite()
        {
            // ensure server.
            var server = PhpConfiguration.FindIISExpress(null, null);
            if (server == null)
            {
                throw new Exception(Resources.iisexpressNotInstalledException);
            }

            // get project url and ensure bindings
            var site = server.EnsureIISBinding(null, projectUrl, webRootPath, this.site.Name, true);
            if (site == null)
            {
                throw new Exception(Resources.iisexpressVirtualDirNotCreatedException);
            }

            this.site = site;

            // find our server
            var ourserver = PhpConfiguration.FindIISExpress(this.site.Name, null);
            if (ourserver == null)
            {
                throw new InvalidOperationException(string.Format(Resources.iisexpressNotFoundForSiteException, this.site.Name));
            }

            // check php is installed
            if (!ourserver.EnsurePHPInstall(project, true, true))
            {
                throw new ProjectServerException(Resources.iisexpressPHPInstallFail, DebuggerState.NotInstalledOrBroken);
            }

            return ourserver;
        }

        public DebuggerState EnsureDebug()
        {
            return PhpConfiguration.EnsureDebug(EnsureServerAndSite());
        }

        ~IISExpressServer()
        {
            Close();
        }

        private string GetCommandlineArguments(string site, int siteid)
        {
            return string.Format(CmdArgsFormat, site, siteid);
        }

        private sealed class IISExpressOutputHandler
        {
            string _failureMessage;
            int _standardMessageCount = 0;
            /// <summary>
            /// Milliseconds. If neither enough output nor any error arrives within 5 seconds,
            /// startup is still treated as successful.
            /// </summary>
            const int MaxWaitingTime = 5000;
            private AutoResetEvent _waitingEvent;

            private void SafeWaitingEventSet()
            {
                if (_waitingEvent != null)
                    lock (this)
                        if (_waitingEvent != null)
                            _waitingEvent.Set();
            }

            private void SafeWaitingEventDispose()
            {
                if (_waitingEvent != null)
                    lock (this)
                        if (_waitingEvent != null)
                        {
                            _waitingEvent.Dispose();
                            _waitingEvent = null;
                        }
            }

            public void WaitForStartup(Process process)
            {
                // Output that arrives before this event exists is counted, but its Set call is
                // lost. A message counted before this point can only shorten the wait if another
                // line arrives later.
                _waitingEvent = new AutoResetEvent(false);
                _waitingEvent.WaitOne(MaxWaitingTime);
                SafeWaitingEventDispose();

                if (_failureMessage != null)
                {
                    throw new OperationCanceledException(_failureMessage);
                }
            }

            public void StandardOutputHandler(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    lock (sender)
                    {
                        ProjectServerHelpers.OutputToVsHandler(sender, e);
                        // Two non-blank output lines count as a started server. Later lines call
                        // Set again, which does nothing harmful after the event has been disposed.
                        if (++_standardMessageCount >= 2)
                        {
                            SafeWaitingEventSet();
                        }
                    }
                }
            }

            public void ErrorOutputHandler(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    lock (sender)
                    {
                        ProjectServerHelpers.OutputToVsHandler(sender, e);
                        // Any non-blank stderr line wakes the waiter and counts as a failure. If
                        // several lines arrive, the last one is the message that is thrown.
                        _failureMessage = e.Data;
                        SafeWaitingEventSet();
                    }
                }
            }
        }
    }

    sealed class ProjectServerException : Exception
    {
        public readonly DebuggerState DebuggerState;
        public ProjectServerException(string message, DebuggerState debuggerState) : base(message) { this.DebuggerState = debuggerState; }
    }
}
