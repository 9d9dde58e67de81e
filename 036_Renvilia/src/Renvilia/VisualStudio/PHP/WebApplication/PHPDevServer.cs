using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using PHP.Project;
using PHP.Debugger.Systray;
using PHP.VisualStudio.Configuration;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Serves as a host with debugging built in a standalone process. This is used to debug .php files.
    /// </summary>
    internal sealed class PHPDevServer : IProjectServer
    {
        #region Variables and Properties

        /// <summary>
        /// Reference to the systray process containing our systray app.
        /// </summary>
        private Process process = null;

        /// <summary>
        /// Reference to the php development server process.
        /// </summary>
        private Process phpexeProcess = null;

        /// <summary>
        /// The absolute physical path of the project folder.
        /// </summary>
        private readonly string physicalPath;

        /// <summary>
        /// Specifies whether the port is automatic or specified.
        /// </summary>
        private readonly bool automaticPort;

        /// <summary>
        /// The TCP port to host the website on
        /// </summary>
        private readonly int port;

        /// <summary>
        /// The relative path to the routing script.
        /// </summary>
        private readonly string routingScript;

        /// <summary>
        /// The hostname of the server.
        /// </summary>
        private readonly string hostname;

        /// <summary>
        /// The absolute path of the PHP interpreter executable.
        /// </summary>
        private readonly string phpexePath;

        /// <summary>
        /// Filewatcher for php.ini
        /// </summary>
        FileSystemWatcher phpIniWatcher;

        /// <summary>
        /// Watcher for extensions directory
        /// </summary>
        FileSystemWatcher phpExtsWatcher;

        /// <summary>
        /// Copy of php.ini dir.
        /// </summary>
        private string phpIniPath = null;

        /// <summary>
        /// Recalculated on <see cref="phpIniPath"/> file change.
        /// </summary>
        private DateTime phpIniLastWriteTime = DateTime.MinValue;

        /// <summary>
        /// Get last write time of php.ini file. DateTime.Min if read was not possible.
        /// </summary>
        DateTime GetPhpIniLastWriteTime()
        {
            // A missing, locked or inaccessible php.ini yields DateTime.MinValue instead of an
            // exception, so CanBeReused compares two MinValue results as equal and still allows
            // reuse.
            if (phpIniPath != null)
                try { return File.GetLastWriteTimeUtc(phpIniPath); }
                catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gets or sets command line arguments to pass to the php development server process.
        /// </summary>
        // note: assuming atomic writes
        volatile private string phpexeCmdargs = null;

        /// <summary>
        /// The owner project.
        /// </summary>
        private readonly PWAProject project;

        /// <summary>
        /// Command line arguments format. {0} hostname, {1} port, {2} path
        /// </summary>
        const string CmdArgsFormat = "-S {0}:{1} -t \"{2}\"";
        /// <summary>
        /// Gets or sets the <see cref="Mutex"/> to control the lifetime of the systray icon.
        /// </summary>
        Mutex systrayCloseMutex = null;

        /// <summary>
        /// Set as a side effect of GetCommandlineArgumentsImpl, so it stays null until the
        /// arguments have been built once.
        /// </summary>
        string serverUrl;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PHPDevServer"/> class.
        /// </summary>
        /// <param name="project">The owner project.</param>
        public PHPDevServer(PWAProject project)
        {
            if (project == null)
                throw new ArgumentNullException("project");
            this.project = project;

            bool setPortDirty;

            // The interpreter is resolved before any other setting, so a project without a
            // dev-server-capable PHP fails here with DebuggerState.Invalid.
            var phpPath = ProjectServerHelpers.FindPHPDevPath(project);

            if (phpPath == null)
                throw new ProjectServerException("No PHP interpreter with development server support found.\nPlease choose PHP " + PhpConfiguration.PHPDevServerMinVersion.ToString() + " or higher in your settings.", DebuggerState.Invalid);

            this.phpexePath = phpPath;
            this.physicalPath = project.ProjectFolder;
            this.port = PHPProjectPropertiesHelper.GetPHPDevPortProperty(project, out setPortDirty);
            this.routingScript = PHPProjectPropertiesHelper.GetPHPDevRoutingProperty(project);
            this.hostname = PHPProjectPropertiesHelper.GetPHPDevHostNameProperty(project);
            this.automaticPort = PHPProjectPropertiesHelper.GetPHPDevAutoPortProperty(project);

            // A freshly generated port is written back only when the port is fixed. In automatic
            // mode a new port is chosen at every start anyway, so persisting it would pin a value
            // the user never picked.
            if (setPortDirty && !automaticPort)
                PHPProjectPropertiesHelper.TrySetPHPDevPortProperty(project, this.port); // to persist generated random port

            // The folder check comes after the property reads, so a missing folder can throw only
            // after a generated port has already been persisted.
            if (!Directory.Exists(this.physicalPath))
                throw new ArgumentException("Project Folder '" + this.physicalPath + "' could not be found!");
        }

        ~PHPDevServer()
        {
            // The finalizer runs the same teardown as an explicit Close, so Close must tolerate
            // being called twice and on a half-built instance.
            Close();
        }

        #endregion

        #region IProjectServer Members

        public string RootUrl
        {
            // Reading the URL forces the argument cache to be built, because serverUrl is only
            // assigned there. With an automatic port this picks the port for the server's whole
            // lifetime.
            get { GetCommandlineArguments(); return serverUrl; }
        }

        public KillOnStop KillOnStop => KillOnStop.MyChildren;

        /// <summary>
        /// Every setting that feeds the command line is compared again here. The port is compared
        /// only in fixed mode, because an automatic port never matches the stored value. A php.ini
        /// write since the start also blocks reuse.
        /// </summary>
        public bool CanBeReused() => PHPProjectPropertiesHelper.GetDebugServerProperty(project) == ServerEnum.ASPNetDevelopmentServer
                                    && phpexePath == ProjectServerHelpers.FindPHPDevPath(project)
                                    && physicalPath.Equals(project.ProjectFolder, StringComparison.CurrentCultureIgnoreCase)
                                    && String.Equals(routingScript, PHPProjectPropertiesHelper.GetPHPDevRoutingProperty(project))
                                    && String.Equals(hostname, PHPProjectPropertiesHelper.GetPHPDevHostNameProperty(project))
                                    && automaticPort == PHPProjectPropertiesHelper.GetPHPDevAutoPortProperty(project)
                                    && (automaticPort || port == PHPProjectPropertiesHelper.GetPHPDevPortProperty(project, out _))
                                    && phpIniLastWriteTime == GetPhpIniLastWriteTime();

        /// <summary>
        /// Stops and releases the debugging process, filewatchers and blocks the systray.
        /// </summary>
        public void Close()
        {
            this.DisposeWatcher();
            // Watchers are removed before the process is killed, so deleting or rewriting files
            // during teardown cannot raise OnConfigurationChange again.
            SafeClose(ref phpexeProcess);

            var tmp = systrayCloseMutex;
            if (tmp != null)
            {
                try
                {
                    // Releasing the mutex signals the tray helper to close. ReleaseMutex throws
                    // when called from a thread that does not own it, and that exception is
                    // swallowed here. The field is cleared regardless of the outcome.
                    tmp.ReleaseMutex();
                    tmp.Dispose();
                }
                catch { }
                finally { systrayCloseMutex = null; }
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public int EnsureProcessID()
        {
            // The lock covers both the server start and the tray start, so two concurrent callers
            // cannot each launch a php.exe.
            lock (this)
            {
                //
                // Start PHP dev server
                //
                if (phpexeProcess == null || phpexeProcess.HasExited)
                {
                    var phppath = PhpConfiguration.GetPhp(phpexePath);

                    if (phppath == null)
                        throw new ProjectServerException("'" + phpexePath + "' not found.", DebuggerState.Invalid);

                    // output configuration issues:
                    phppath.GetConfigIssues();

                    // run php dev server
                    phpexeProcess = ProjectServerHelpers.StartServerProcess(phpexePath, GetCommandlineArguments(), standardOutputHandler: ProjectServerHelpers.OutputToVsHandler, errorOutputHandler: ProjectServerHelpers.OutputToVsHandler);

                    // watch for php configuration changes
                    this.phpIniPath = phppath.PhpIniFilePath;
                    // The write time is captured right after the start, giving CanBeReused a
                    // baseline for the configuration this process actually loaded.
                    this.phpIniLastWriteTime = GetPhpIniLastWriteTime();
                    // Old watchers are disposed before new ones are created, so a restarted server
                    // never keeps callbacks tied to a previous php.ini or extensions path.
                    this.DisposeWatcher();
                    this.phpIniWatcher = WatchForFileChange(phppath.PhpIniFilePath, OnConfigurationChange);
                    this.phpExtsWatcher = WatchForDirectoryChange(phppath.ExtensionsDirFullPath, "*.dll", OnConfigurationChange);
                }

                //
                // Run Systray application
                //
                // Note: In ASP.NET Development Server App., Systray app. is started at VS start-up
                if (process == null || process.HasExited)
                {
                    // Needs phpexeProcess, and serverUrl already set by GetCommandlineArguments
                    // above. On the first call both are guaranteed by the block before it.
                    process = ProjectServerHelpers.StartSystray(serverUrl, phpexeProcess.Id, out systrayCloseMutex);
                }
            }

            // The tray helper's PID is returned, not php.exe's. The tray receives the server PID
            // separately.
            return process.Id;
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public DebuggerState EnsureDebug()
        {
            var phppath = PhpConfiguration.GetPhp(phpexePath);

            if (phppath == null)
                return DebuggerState.Invalid;

            return PhpConfiguration.EnsureDebug(phppath);
        }

        #endregion

        #region PHP Development Server

        /// <summary>Cached commandline arguments</summary>
        string GetCommandlineArguments() => phpexeCmdargs ?? (phpexeCmdargs = GetCommandlineArgumentsImpl());

        /// <summary>
        /// Gets command line arguments to pass to the php development server process. Sets <see cref="serverUrl"/> (approximately).
        /// </summary>
        /// <exception cref="ProjectServerException">Port is not specified nor assigned.</exception>
        string GetCommandlineArgumentsImpl()
        {
            // The argument string is cached, so the port chosen here is reused for every later
            // start of this instance, including restarts after php.exe exits.
            int _port;

            if (automaticPort)
            {
                // If the user wants to use a random available port
                _port = TcpUtils.GetAvailablePort(physicalPath);
                // We don't change the <ServerPort> property.
            }
            else
            {
                _port = port; // Use the port specified in the <ServerPort> property.
            }

            var host = hostname ?? "localhost";
            string page = String.Empty;
            this.serverUrl = String.Format("http://{0}:{1}/{2}{3}", host, _port, page, String.IsNullOrEmpty(page) ? null : "//");

            // The document root is quoted so project paths with spaces reach php.exe as a single
            // argument.
            var args = String.Format(CmdArgsFormat, host, _port, physicalPath);

            if (routingScript != null)
            {
                // The routing script is appended as the last, quoted argument. It is made absolute
                // against the project folder.
                args += " \"" + Path.Combine(physicalPath, routingScript) + "\"";
            }

            return args;
        }

        private void SafeClose(ref Process process)
        {
            // The reference is copied before the lock so the kill acts on the process seen at
            // entry. The ref field is always cleared, even if Kill throws.
            var p = process;
            lock (this)
                try
                {
                    if (p != null && !p.HasExited)
                    {
                        p.Kill();
                    }
                }
                catch { }
                finally { process = null; }
        }

        /// <summary>
        /// Client needs to quit immediatelly.
        /// </summary>
        /// <remarks>add anonymous delegate obtains reference to project (this class); <see cref="Close"/> should run in separated thread</remarks>
        void OnConfigurationChange()
        {
            // Called on a watcher thread. Close only stops the server; the next EnsureProcessID
            // starts it again with the new configuration.
            Close();
            Utils.OutputDebugMessage(Resources.PHPDevServerConfigChanged);
        }

        private void DisposeWatcher()
        {
            DisposeWatcher(ref phpIniWatcher);
            DisposeWatcher(ref phpExtsWatcher);
        }

        private static void DisposeWatcher(ref FileSystemWatcher watcher)
        {
            if (watcher != null)
            {
                try { watcher.Dispose(); } catch { }
                watcher = null;
            }
        }

        private static FileSystemWatcher WatchForFileChange(string filename, Action callback)
        {
            if (string.IsNullOrEmpty(filename))
                return null;

            var watcher = new FileSystemWatcher(Path.GetDirectoryName(filename), Path.GetFileName(filename));
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            // Renames are matched on the old name, so moving php.ini away counts as a change.
            // Comparison ignores case, as Windows paths do.
            watcher.Renamed += (sender, e) => { if (e.OldFullPath.Equals(filename, StringComparison.InvariantCultureIgnoreCase)) callback(); };
            watcher.Changed += (sender, e) => { if (e.FullPath.Equals(filename, StringComparison.InvariantCultureIgnoreCase)) callback(); };
            watcher.Deleted += (sender, e) => { if (e.FullPath.Equals(filename, StringComparison.InvariantCultureIgnoreCase)) callback(); };
            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        private static FileSystemWatcher WatchForDirectoryChange(string directory, string filter, Action callback)
        {
            if (string.IsNullOrEmpty(directory))
                return null;

            if (!Directory.Exists(directory))
                return null;

            var watcher = new FileSystemWatcher(directory, filter);
            // Any create, change, rename or delete of an extension DLL counts as a configuration
            // change. A missing directory means no watcher, not an error.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
            watcher.Renamed += (sender, e) => callback();
            watcher.Changed += (sender, e) => callback();
            watcher.Deleted += (sender, e) => callback();
            watcher.Created += (sender, e) => callback();
            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        #endregion
    }
}
