/*
 * Represents a PHP project hosted on full IIS rather than IISExpress. Launching does not start IIS
 * itself. Instead it starts, or reuses, a debugger systray process for RemoteUrl and returns that
 * process's ID. The systray process comes with a mutex handed back by ProcessUtils.StartSystray.
 * Close releases and disposes that mutex, and it runs on an explicit Close, on Dispose and from
 * the finalizer.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.ServerCommon;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal class IISEnvironment : BaseIISEnvironment, IDisposable
    {
        System.Threading.Mutex systrayCloseMutex;

        System.Diagnostics.Process _process;

        public override bool IsIISExpress => false;

        public override string Name => ProjectProperties.KnownHost.IIS;

        public IISEnvironment(IISServerConfiguration iis, IProjectFolder project, string phpCgiExePath)
            : base(iis, project, phpCgiExePath)
        {
        }

        public IISEnvironment(IProjectFolder project, string phpCgiExePath)
            : base (project, phpCgiExePath)
        {
        }

        public override int LaunchServer()
        {
            return this.EnsureProcessID();
        }

        public override IEnumerable<IEnvironmentIssue> Validate()
        {

            return base.Validate();

        }

        public override bool IsIISServiceInstalled
        {
            get
            {
                // Asks WebPIIConfiguration whether IIS is installed on the machine; no particular
                // site is checked.
                return WebPIIConfiguration.IsIISInstalled;
            }
        }

        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        private int EnsureProcessID()
        {
            // Locking on the instance keeps concurrent launches from starting two systray
            // processes.
            lock (this)
            {
                // A new process is started only when none exists or the previous one has exited;
                // otherwise the existing process ID is returned.
                if (_process == null || this._process.HasExited)
                {
                    // Closing first releases the mutex that belonged to the earlier process before
                    // a new mutex replaces it.
                    this.Close();
                    this.FireOutputDataReceived(new EnvironmentOutputEventArgs("Starting debugger systray process ...", false));

                    _process = ProcessUtils.StartSystray(RemoteUrl, 0, out this.systrayCloseMutex);
                }
            }
            return _process.Id;
        }

        public void Close()
        {
            if (this.systrayCloseMutex != null)
            {
                try
                {
                    // ReleaseMutex throws if the calling thread does not own the mutex. Such
                    // errors are swallowed, and the finally block still clears the field.
                    this.systrayCloseMutex.ReleaseMutex();
                    this.systrayCloseMutex.Dispose();
                }
                catch
                {
                    // ignore this
                }
                finally
                {
                    this.systrayCloseMutex = null;
                }
            }
        }

        #region IDisposable Members

        private bool disposed = false; // To detect redundant calls 

        /// <summary> 
        /// Clean up any resources being used. 
        /// </summary> 
        ~IISEnvironment()
        {
            this.Dispose(false);
        }

        /// <summary> 
        /// Clean up any resources being used. 
        /// </summary> 
        void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Both Dispose and the finalizer run Close, and the disposed flag makes sure it
                // runs only once.
                this.Close();
                this.disposed = true;
            }
        }


        /// <summary> 
        /// Clean up any resources being used. 
        /// </summary> 
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above. 
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
