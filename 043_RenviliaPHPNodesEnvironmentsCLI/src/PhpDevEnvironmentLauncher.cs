/*
 * Runs PHP's built-in web server ('php -S') for the development environment and tears it down
 * again. LaunchServer, under a lock on the launcher, starts a tail of the PHP error log, the php
 * process and a php.ini watcher if php is not running, then starts a systray process tied to php's
 * process id and returns that id. CloseServer undoes these steps and drops the cached Settings, so
 * the next launch rereads project settings. A change to php.ini or to a relevant project property
 * triggers CloseServer, and all output is funnelled to the environment's OutputDataReceived event.
 */
using Microsoft.VisualStudioTools.Infrastructure;
using PHP.VisualStudio.Configuration;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    internal class PhpDevEnvironmentLauncher : IWebEnvironmentLauncher, IPhpEnvironmentLauncher, IPathMappingProvider, ICliEnvironmentLauncher, IDisposable
    {
        private readonly PhpDevEnvironment _env;

        public PhpDevEnvironmentLauncher(PhpDevEnvironment env)
        {
            _env = env;
        }

        /// <summary>
        /// Cached snapshot of project settings; null until first use and again after CloseServer.
        /// </summary>
        Settings _settings;

        Settings LaunchSettings => _settings ?? (_settings = new Settings(this));

        public KillOnStopEnum KillOnStop => KillOnStopEnum.ControlledByEnvironment;

        public bool RequiresXdebugQueryParameter => false;

        string PhpExePath => _env.CliEnv.RuntimePath;

        string PhpIniPath => _env.PhpIniFile;

        public string RemoteUrl => LaunchSettings.RootUrl;

        /// <summary>
        /// Xdebug port utilized by <see cref="PhpDevEnvironment"/>.
        /// </summary>
        public int XdebugPort => _env.XdebugPort;

        Tail _phpLogMonitor;

        /// <summary>
        /// Handles of the running server and systray; the mutex is handed out by StartSystray and
        /// released in CloseServer.
        /// </summary>
        Process _systrayProcess;
        Process _phpexeProcess;
        Mutex _systrayCloseMutex;

        FileSystemWatcher phpIniWatcher;
        FileSystemWatcher phpExtsWatcher;

        /// <summary>
        /// A null or exited process both count as not running.
        /// </summary>
        public bool IsPhpExeRunning => _phpexeProcess != null && !_phpexeProcess.HasExited;

        public int LaunchServer()
        {
            // Read before taking the lock, so building Settings and subscribing to property
            // changes happens outside it.
            var settings = LaunchSettings;

            lock (this)
            {
                // When php is still running only the systray check below runs, so a repeated
                // launch reuses the existing server.
                if (!IsPhpExeRunning)
                {
                    // launch 'php -S ...'

                    // launch log monitor
                    DisposeLogMonitor();
                    // Each line appended to the PHP error log is forwarded as error output while
                    // the server runs.
                    _phpLogMonitor = Tail.Start(_env.PhpErrorLogFile, (o, e) =>
                    {
                        _env.FireOutputDataReceived(new EnvironmentOutputEventArgs(EnvironmentOutputSource.Error, e.Line, true));
                    });

                    // The PHP executable path is what StartServerProcess receives first.
                    var workingDirectory = PhpExePath;
                    // GetCmdArgs is lazy, so its missing-document-root exception is raised here,
                    // after the log monitor has started; nulls are dropped and each argument is
                    // quoted before joining with spaces, so host localhost and port 8080 give "-S
                    // localhost:8080 -t ...".
                    var args = string.Join(" ", settings.GetCmdArgs().Where(a => a != null).Select(ProcessOutput.QuoteSingleArgument));

                    // Echoes the command line to the output before starting the process.
                    _env.FireOutputDataReceived(new EnvironmentOutputEventArgs("> "+ workingDirectory + " " + args, false));

                    _phpexeProcess = ProcessUtils.StartServerProcess(workingDirectory,
                        settings.WebRootAbsolutePath, args, settings.EnvVars,
                        StandardOutputReceived, ErrorOutputReceived);

                    DisposeWatcher();
                    // Returns null when no php.ini path is set, in which case ini edits do not
                    // stop the server.
                    phpIniWatcher = WatchForFileChange(PhpIniPath, OnPhpIniChanged);
                }

                // The systray is restarted if missing or exited, even when php itself was already
                // running.
                if (_systrayProcess == null || _systrayProcess.HasExited)
                {
                    // launch systray
                    _systrayProcess = ProcessUtils.StartSystray(settings.RootUrl, _phpexeProcess.Id, out _systrayCloseMutex);
                }

                // Catches a php process that has already exited by this point: it is reported,
                // everything is torn down and the launch fails with an exception.
                if (_phpexeProcess != null && _phpexeProcess.HasExited)
                {
                    _env.FireOutputDataReceived(new EnvironmentOutputEventArgs("Process 'php' exited unexpectedly.", true));
                    CloseServer();
                    throw new Exception("Can't start php process");
                }
            }

            // The caller gets the systray process id, not the php one.
            return _systrayProcess.Id;
        }

        void StandardOutputReceived(object sender, DataReceivedEventArgs args)
        {
            _env.FireOutputDataReceived(new EnvironmentOutputEventArgs(args.Data, false));
        }

        void ErrorOutputReceived(object sender, DataReceivedEventArgs args)
        {
            _env.FireOutputDataReceived(new EnvironmentOutputEventArgs(args.Data, true));
        }

        void OnPhpIniChanged()
        {
            // Runs on the watcher's thread-pool thread; the server is stopped, not restarted, so
            // the next launch picks up the new php.ini.
            CloseServer();
            _env.FireOutputDataReceived(new EnvironmentOutputEventArgs("php.ini has been modified, closing server.", false));
        }

        void OnExtensionsChanged()
        {
            CloseServer();
            _env.FireOutputDataReceived(new EnvironmentOutputEventArgs("Extensions within PHP directory has been changed, closing server.", false));
        }

        public void CloseServer()
        {
            // Safe to call repeatedly: every step checks for null and clears its field, so the
            // finalizer, Dispose and change handlers may all call it.
            DisposeLogMonitor();
            DisposeWatcher();

            SafeClose(ref _phpexeProcess);

            // close systray
            var separator = _systrayCloseMutex;
            if (separator != null)
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that is
                // swallowed and the field is cleared in any case.
                try
                {
                    separator.ReleaseMutex();
                    separator.Dispose();
                }
                catch
                {
                }
                finally
                {
                    _systrayCloseMutex = null;
                }
            }

            if (_settings != null)
            {
                // Disposing unhooks the property-change handler; the next LaunchSettings read
                // builds fresh Settings from the current project values.
                _settings.Dispose();
                _settings = null;
            }
        }

        void DisposeWatcher()
        {
            DisposeWatcher(ref phpIniWatcher);
            DisposeWatcher(ref phpExtsWatcher);
        }

        /// <summary>
        /// Disposes and nulls the caller's field through the reference, ignoring errors from
        /// Dispose.
        /// </summary>
        static void DisposeWatcher(ref FileSystemWatcher watcher)
        {
            if (watcher != null)
            {
                try
                {
                    watcher.Dispose();
                }
                catch
                {
                }
                watcher = null;
            }
        }

        void DisposeLogMonitor()
        {
            if (_phpLogMonitor != null)
            {
                _phpLogMonitor.Dispose();
                _phpLogMonitor = null;
            }
        }

        DateTime phpIniLastWriteTime = DateTime.MinValue;

        static FileSystemWatcher WatchForFileChange(string filename, Action callback)
        {
            // With no file name there is nothing to watch and the caller keeps a null watcher.
            if (string.IsNullOrEmpty(filename))
            {
                return null;
            }

            // Watches the parent folder filtered to the file's name; the handlers also compare
            // full paths case-insensitively, a rename matching on the old path, so moving the file
            // away counts as a change.
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(filename), Path.GetFileName(filename))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            watcher.Renamed += (sender, e) => { if (e.OldFullPath.Equals(filename, StringComparison.InvariantCultureIgnoreCase)) { callback(); } };
            watcher.Changed += (sender, e) => { if (e.FullPath.Equals(filename, StringComparison.InvariantCultureIgnoreCase)) { callback(); } };
            watcher.Deleted += (sender, e) => { if (e.FullPath.Equals(filename, StringComparison.InvariantCultureIgnoreCase)) { callback(); } };

            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        static FileSystemWatcher WatchForDirectoryChange(string directory, string filter, Action callback)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return null;
            }

            // A missing directory yields null instead of the exception FileSystemWatcher raises
            // for it.
            if (!Directory.Exists(directory))
            {
                return null;
            }

            var watcher = new FileSystemWatcher(directory, filter)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };

            // Any rename, change, deletion or creation matching the filter triggers the callback,
            // without checking the path.
            watcher.Renamed += (sender, e) => { callback(); };
            watcher.Changed += (sender, e) => { callback(); };
            watcher.Deleted += (sender, e) => { callback(); };
            watcher.Created += (sender, e) => { callback(); };

            watcher.EnableRaisingEvents = true;

            return watcher;
        }

        public string WorkingDirectory => _env.CliEnv.WorkingDirectory;

        public string RuntimePath => _env.CliEnv.RuntimePath;

        public string GetRuntimeArgs(bool debug) => _env.CliEnv.GetRuntimeArgs(debug);

        public string CmdArgs => _env.CliEnv.CmdArgs;

        ~PhpDevEnvironmentLauncher()
        {
            // Stops php and the systray if the launcher is collected without Dispose.
            CloseServer();
        }

        /// <summary>
        /// <see cref="CloseServer"/>
        /// </summary>
        public void Dispose()
        {
            CloseServer();
        }

        void SafeClose(ref Process process)
        {
            // The current reference is taken before locking; Monitor locks are reentrant, so
            // calling this from inside LaunchServer's lock does not deadlock.
            var p = process;
            lock (this)
            {
                try
                {
                    if (p != null && !p.HasExited)
                    {
                        p.Kill();
                    }
                }
                catch
                {
                }
                finally
                {
                    // Cleared even when Kill fails, so a failed kill is not retried.
                    process = null;
                }
            }
        }

        /// <summary>
        /// No mappings are provided; callers get null.
        /// </summary>
        public IEnumerable<string[]> GetPathMapping() => null;

        /// <summary>
        /// Values read from project settings at construction and kept until the launcher disposes
        /// this instance; edits to the watched properties close the server instead of updating
        /// these fields.
        /// </summary>
        class Settings : IEquatable<Settings>, IDisposable
        {
            readonly PhpDevEnvironmentLauncher _launcher;
            readonly IProjectSettingsStorage _settings;

            public string ProjectDir => _launcher._env.Project.ProjectDir;

            public bool AutomaticPort;

            private int _port;


            public string RoutingScript;

            public string HostName;

            public string WebRoot;

            int _resolvedPort;
            string _url;

            public string RootUrl
            {
                get
                {
                    // Built once and cached; the section is always empty here, so the result is
                    // the scheme http, then HostName:PortNumber and a single trailing slash.
                    if (_url == null)
                    {
                        var section = string.Empty;

                        _url = string.Format("http://{0}:{1}/{2}{3}",
                            HostName,
                            PortNumber,
                            section,
                            string.IsNullOrEmpty(section) ? null : "//");
                    }

                    return _url;
                }
            }

            public int PortNumber
            {
                get
                {
                    // Resolved once: with automatic port off and a stored port of 8000 the result
                    // is 8000; with automatic on or a stored port of 0 or less, TcpUtils picks a
                    // port keyed by project name, else project folder.
                    if (_resolvedPort <= 0)
                    {
                        _resolvedPort = _port;

                        // automatic port
                        if (AutomaticPort || _resolvedPort <= 0)
                        {
                            var project = _launcher._env.Project;
                            _resolvedPort = TcpUtils.GetAvailablePort(project.ProjectName ?? project.ProjectDir ?? "");
                        }
                    }
                    return _resolvedPort;
                }
            }

            /// <summary>
            /// A null web root resolves to the project folder itself.
            /// </summary>
            public string WebRootAbsolutePath => PathUtils.EnsureNoTrailingSlash(Path.Combine(ProjectDir, WebRoot ?? string.Empty));

            /// <summary>
            /// Gets additional command line arguments for PHP executable.
            /// </summary>
            /// <returns>Enumerable of arguments.</returns>
            public IEnumerable<string> GetCmdArgs()
            {
                // The document root check runs only when enumeration passes the first four
                // arguments; forced runtime args follow, and the routing script, taken relative to
                // the project folder, goes last.
                var physicalPath = PathUtils.EnsureNoTrailingSlash(WebRootAbsolutePath);

                yield return "-S";
                yield return string.Format("{0}:{1}", HostName, PortNumber);
                yield return "-t";
                yield return physicalPath;

                if (!System.IO.Directory.Exists(physicalPath))
                {
                    throw new Exception("The specified document root `" + physicalPath + "` for the built-in PHP web server does not exist.");
                }

                foreach (var arg in _launcher._env.CliEnv.GetForcedRuntimeArgs(true))
                    yield return arg;

                if (!string.IsNullOrWhiteSpace(RoutingScript))
                {
                    yield return Path.Combine(ProjectDir, RoutingScript);
                }
            }

            public IDictionary<string, string> EnvVars
            {
                get
                {
                    // Read from the store on every access, not cached like the other settings.
                    var value = _settings.GetProperty<string[]>(ProjectProperties.EnvironmentVariables);

                    var env_vars = new Dictionary<string, string>();
                    if (value != null)
                    {
                        foreach (var formattedValue in value)
                        {
                            // Split at the first '=', so "A=b=c" maps A to "b=c"; an entry without
                            // '=' or starting with it becomes a name with an empty value, and a
                            // repeated name keeps its last value.
                            int equals = formattedValue.IndexOf('=');

                            if (equals > 0)
                            {
                                env_vars[formattedValue.Remove(equals)] = formattedValue.Substring(equals + 1);
                            }
                            else
                            {
                                env_vars[formattedValue] = string.Empty;
                            }
                        }
                    }

                    return env_vars;
                }
            }

            public Settings(PhpDevEnvironmentLauncher launcher)
            {
                var settings = launcher._env.Project.Settings;
                _launcher = launcher;
                _settings = settings;

                AutomaticPort = PhpDevEnvironmentSettings.AutoPort(settings);
                _port = PhpDevEnvironmentSettings.Port(settings);

                RoutingScript = PhpDevEnvironmentSettings.Routing(settings);
                HostName = PhpDevEnvironmentSettings.HostName(settings);
                WebRoot = PhpDevEnvironmentSettings.WebRoot(settings);

                HookChanges();
            }

            void HookChanges()
            {
                _settings.PropertyChanged += _settings_PropertyChanged;
            }

            void _settings_PropertyChanged(object sender, ProjectPropertyChangedEventArgs e)
            {
                if (e.PropertyKey.Equals(ProjectProperties.PHPDevAutoPort) ||
                    e.PropertyKey.Equals(ProjectProperties.PHPDevHostName) ||
                    e.PropertyKey.Equals(ProjectProperties.PHPDevPort) ||
                    e.PropertyKey.Equals(ProjectProperties.PHPDevRouting) ||
                    e.PropertyKey.Equals(ProjectProperties.WebRoot) ||
                    e.PropertyKey.Equals(ProjectProperties.IncludePaths) ||
                    e.PropertyKey.Equals(ProjectProperties.EnvironmentVariables)
                    )
                {
                    // Only the launcher's current Settings reacts; CloseServer then disposes this
                    // instance, unhooking this very handler.
                    if (_launcher._settings == this)
                    {
                        _launcher.CloseServer();
                        _launcher._env.FireOutputDataReceived(new EnvironmentOutputEventArgs("Property '" + e.PropertyKey.Key + "' has been modified, closing server.", false));
                    }
                }
            }

            void UnhookChanges()
            {
                _settings.PropertyChanged -= _settings_PropertyChanged;
            }

            public bool Equals(Settings other)
            {
                // Compares configured values only; the resolved port and cached URL are ignored.
                return other != null &&
                    other.AutomaticPort == AutomaticPort &&
                    other.HostName == HostName &&
                    other.RoutingScript == RoutingScript &&
                    other._port == _port &&
                    other.WebRoot == WebRoot;
            }

            public void Dispose()
            {
                // Removes the handler so the settings store no longer references this instance.
                UnhookChanges();
            }
        }
    }
}
