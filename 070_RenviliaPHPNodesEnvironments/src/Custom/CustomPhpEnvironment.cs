/*
 * Describes a custom PHP web environment whose server URL, Xdebug port and path mapping are read
 * from the project settings on each access, so settings changes take effect without rebuilding the
 * object. Launching starts a systray process for that URL and keeps both the process and a mutex
 * handed back by the start call. Close releases and disposes that mutex, and a launch that finds
 * no live process closes first and then starts a new one. Dispose and the finalizer both go
 * through Close, guarded by a disposed flag.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Renvilia.PHP.Nodes.Environments.Custom
{
    /// <summary>
    /// Environment started by the PHP Tools for Visual Studio Systray WinForm application.
    /// </summary>
    internal class CustomPhpEnvironment : IPhpEnvironment, IWebEnvironmentLauncher, IPhpEnvironmentLauncher, IPathMappingProvider, IPhpConfiguration, IDisposable
    {
        public IProjectFolder Project { get; }

        /// <summary>
        /// A null version becomes 0.0, for example when the project settings store no runtime
        /// version.
        /// </summary>
        public CustomPhpEnvironment(IProjectFolder project, Version phpversion)
        {
            this.Project = project;

            // initialize filled properties
            RuntimeVersion = phpversion ?? new Version(0, 0); // unknown version, otherwise use try discover
        }

        #region IPhpEnvironment

        /// <summary>
        /// A new identifier is built on every read from the current type, name, runtime name and
        /// version.
        /// </summary>
        public PhpEnvironmentId Id => new PhpEnvironmentId(Type, Name, RuntimeName, RuntimeVersion, null);

        public event EventHandler<EnvironmentOutputEventArgs> OutputDataReceived;

        public IPhpConfiguration Configuration => this;

        #region IPhpConfiguration

        public bool? AllowShortTags => null;

        public IList<string> Extensions => throw new NotImplementedException();

        public string PhpIniFile => null; // uses the just started server

        public string PhpErrorLogFile => null;

        #endregion

        public bool IsInstalled => true;

        public IPhpEnvironmentLauncher Launcher => this;

        public string Name => ProjectProperties.KnownHost.Custom;

        /// <summary>
        /// The URL is read from settings each time, so a launch uses whatever URL is configured at
        /// that moment.
        /// </summary>
        string UrlString => CustomEnvironmentSettings.CustomServerUrl(this.Project.Settings);

        public string RemoteUrl => UrlString;

        /// <summary>
        /// Always true.
        /// </summary>
        public bool RequiresXdebugQueryParameter => true;

        public string RuntimeName => "PHP";

        public Version RuntimeVersion { get; private set; }

        public EnvironmentType Type => EnvironmentType.Web;

        public int XdebugPort => CustomEnvironmentSettings.XdebugPort(this.Project.Settings);

        public IEnumerable<IEnvironmentIssue> Validate()
        {
            // This environment reports no issues.
            yield break;
        }

        #endregion

        #region IPhpEnvironmentLauncher

        /// <summary>
        /// Opens systray application.
        /// </summary>
        /// <returns>Process ID of the systray application.</returns>
        public int LaunchServer() => EnsureProcessID();

        public IPhpProcess RunScript(string scriptPath, string scriptArguments, IEnumerable<KeyValuePair<string, string>> env = null)
            => throw new NotSupportedException();

        public void CloseServer() => Close();

        #endregion

        #region IWebEnvironmentLauncher

        public KillOnStopEnum KillOnStop => KillOnStopEnum.NotNecessary;

        public bool RequiresXdebugQueryParamter => true;

        #endregion

        Process process;
        bool _disposed;
        /// <summary>
        /// The mutex comes from ProcessUtils.StartSystray and is held until Close.
        /// </summary>
        Mutex systrayCloseMutex;

        public void Close()
        {
            if (systrayCloseMutex != null)
            {
                try
                {
                    // Any failure while releasing or disposing is swallowed, and the finally block
                    // still clears the field so the same mutex is never released twice.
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

        [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        int EnsureProcessID()
        {
            lock (this)
            {
                // Under the lock, a missing or exited process is replaced, so concurrent launches
                // share one live systray process.
                if (process == null || process.HasExited)
                {
                    // close previous process first
                    Close();

                    GuardedOperations.RaiseEvent(this, OutputDataReceived, new EnvironmentOutputEventArgs("Starting debugger systray process ...", false));
                    process = ProcessUtils.StartSystray(UrlString, 0, out systrayCloseMutex);
                }
            }

            return process.Id;
        }

        ~CustomPhpEnvironment()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // The flag stops Close from running again once either Dispose or the finalizer has
            // run.
            if (!_disposed)
            {
                Close();

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the mutex has already been handled.
            GC.SuppressFinalize(this);
        }

        public IEnumerable<string[]> GetPathMapping()
        { 
            // returns local to remote root mapping array elements for user settings code stoping at breakpoints mapping
            if (CustomEnvironmentSettings.PathMappingMethod(this.Project.Settings) == ProjectProperties.DebugMappingMethodEnum.NoPathMapping)
            {
                return null; // User doesn't use mapping
            }
            // Every mapping method other than NoPathMapping reaches this line and returns the
            // stored pairs.
            return CustomEnvironmentSettings.PathMapping(this.Project.Settings); // User has remote debugging path mapping settings defined
        }
    }
}
