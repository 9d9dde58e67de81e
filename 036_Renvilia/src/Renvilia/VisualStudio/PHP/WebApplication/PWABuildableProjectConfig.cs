using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using System;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Represents the config for an active configuration and platform for the buildable project.
    /// </summary>
    /// <remarks>
    /// <p> The solution build manager creates an instance of this object for every buildable project. </p>
    /// <p> The buildable project config object supports querying information about the build state or the outcome of a build operation that was performed on the project in a solution. </p>
    /// <p> A buildable project may have more than one instance of this object if it supports multiple applicable configurations and platforms. </p>
    /// <p> The configuration that is currently active has an equivalent project configuration object.</p>
    /// </remarks>
    internal class PWABuildableProjectConfig : IVsBuildableProjectCfg
    {
        #region fields

        private readonly PWAProjectCfg config;
        private Microsoft.VisualStudio.Shell.Interop.IVsPublishableProjectCfg _publishableCfg;
        private readonly IdCollection<object> callbacks = new IdCollection<object>();

        #endregion

        #region ctors

        public PWABuildableProjectConfig(PWAProjectCfg config)
        {
            this.config = config;
        }

        #endregion

        #region IVsBuildableProjectCfg Members

        public int AdviseBuildStatusCallback(IVsBuildStatusCallback pIVsBuildStatusCallback, out uint pdwCookie)
        {
            pdwCookie = this.callbacks.Add(pIVsBuildStatusCallback);
            return VSConstants.S_OK;
        }

        public int QueryStartBuild(uint dwOptions, int[] pfSupported, int[] pfReady)
        {
            if (pfSupported != null && pfSupported.Length > 0)
            {
                pfSupported[0] = 0;
            }

            if (pfReady != null && pfReady.Length > 0)
            {
                pfReady[0] = 0;
            }
            return VSConstants.S_OK;
        }

        public int QueryStartClean(uint dwOptions, int[] pfSupported, int[] pfReady)
        {
            if (pfSupported != null && pfSupported.Length > 0)
            {
                pfSupported[0] = 0;
            }

            if (pfReady != null && pfReady.Length > 0)
            {
                pfReady[0] = 0;
            }
            return VSConstants.S_OK;
        }

        public int QueryStartUpToDateCheck(uint dwOptions, int[] pfSupported, int[] pfReady)
        {
            if (pfSupported != null && pfSupported.Length > 0)
            {
                pfSupported[0] = 0;
            }

            if (pfReady != null && pfReady.Length > 0)
            {
                pfReady[0] = 0;
            }
            return VSConstants.S_OK;
        }

        public int QueryStatus(out int pfBuildDone)
        {
            pfBuildDone = 0;
            return VSConstants.S_OK;
        }

        public int StartBuild(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            bool errorEncountered = false;
            // Notify build begin
            NotifyBuildBegin();
            try
            {
                var project = this.config.Project;

                if (project != null)
                {
                    // if publish before debug -> invoke publish
                    if (
                            (project.PublishableProject.PublishEvent == global::PHP.Publish.PublishEventEnum.BeforeRun &&
                            project.Project.Environment?.Id.HostName == Renvilia.PHP.Nodes.Project.ProjectProperties.KnownHost.Custom)
                            ||
                            project.PublishableProject.ActiveProfileName != null)
                    {


                        // assumes (checks in Debuggable project BeforeDeploy) publishing is configured
                        string profileName = project.PublishableProject.ActiveProfileName ?? project.GetPublishBeforeDebugProfile();
                        // The active profile is cleared after being read, so it is used for one
                        // build only.
                        project.PublishableProject.ActiveProfileName = null;// publish using default settings if not set
                        _publishableCfg = global::PHP.Publish.PhpPublish.GetPublishProjectCfg(project.PublishableProject, profileName);

                        // When publishing, the build end is reported from this callback when the
                        // publish finishes, not below, so subscribers see the publish result.
                        var pdblCfg = new PublishableStatusCallback((success) =>
                        {
                            NotifyBuildEnd(success ? MSBuildResult.Successful : MSBuildResult.Failed, MsBuildTarget.Build);
                        });
                        uint dwCookie;
                        _publishableCfg.AdvisePublishStatusCallback(pdblCfg, out dwCookie);
                        // StartPublish with default options
                        return _publishableCfg.StartPublish(pIVsOutputWindowPane, 0);
                    }

                }
            }
            catch (Exception ex)
            {
                if (pIVsOutputWindowPane != null)
                {
                    pIVsOutputWindowPane.Activate(); // Ensure the output window is visible
                    pIVsOutputWindowPane.OutputString(ex.Message + "\n");
                }
                errorEncountered = true;
            }

            // Reached when no publish was started or when setup threw; an exception is written to
            // the output pane and reported as a failed build.
            NotifyBuildEnd(errorEncountered ? MSBuildResult.Failed : MSBuildResult.Successful, MsBuildTarget.Build);

            return VSConstants.S_OK;
        }

        public int StartClean(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            // Notify build begin and end (with the build result to success to be able to clean the state)

            NotifyBuildBegin();
            // Clean reports success right away so the build state can reset.
            NotifyBuildEnd(MSBuildResult.Successful, MsBuildTarget.Clean);

            return VSConstants.S_OK;
        }

        public int StartUpToDateCheck(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            // Returning E_NOTIMPL means the solution will consider the project always out of date

            return VSConstants.E_NOTIMPL;
        }

        public int Stop(int fSync)
        {
            //  Pass the stop to publish too...

            if (_publishableCfg != null)
            {
                // Stop is forwarded only if a publish was started on this object; otherwise it
                // does nothing.
                _publishableCfg.StopPublish(fSync);
            }

            return VSConstants.S_OK;
        }

        public int UnadviseBuildStatusCallback(uint dwCookie)
        {
            this.callbacks.RemoveAt(dwCookie);
            return VSConstants.S_OK;
        }

        public int Wait(uint dwMilliseconds, int fTickWhenMessageQNotEmpty)
        {
            // Returning E_NOTIMPL because solution build manager doesn't call this method  
            return VSConstants.E_NOTIMPL;
        }

        public int get_ProjectCfg(out IVsProjectCfg ppIVsProjectCfg)
        {
            ppIVsProjectCfg = this.config;
            return VSConstants.S_OK;
        }

        private bool NotifyBuildBegin()
        {
            // Starts at 1; any callback that sets it to 0 stops further notification and makes
            // this return false.
            int updatedBuild = 1;
            foreach (IVsBuildStatusCallback cb in this.callbacks)
            {
                try
                {
                    ErrorHandler.ThrowOnFailure(cb.BuildBegin(ref updatedBuild));
                    if (updatedBuild == 0)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    // When a cb operation throws its ok to continue notifying
                    continue;
                }
            }

            return true;
        }

        private void NotifyBuildEnd(MSBuildResult result, string buildTarget)
        {
            int success = (result == MSBuildResult.Successful) ? 1 : 0;
            foreach (IVsBuildStatusCallback cb in this.callbacks)
            {
                try
                {
                    ErrorHandler.ThrowOnFailure(cb.BuildEnd(success));
                }
                catch (Exception)
                {
                    // When a cb operation throws its ok to continue notifying
                    continue;
                }
                finally
                {
                    // This finally block runs once per callback, so references are refreshed once
                    // for each subscriber after a successful Build or Rebuild, including when the
                    // callback threw.
                    if ((buildTarget == null || buildTarget == MsBuildTarget.Build || buildTarget == MsBuildTarget.Rebuild) &&
                        result == MSBuildResult.Successful)
                    {
                        RefreshReferences();
                    }
                }
            }
        }

        private void RefreshReferences()
        {
        }

        #endregion

        class PublishableStatusCallback : IVsPublishableProjectStatusCallback
        {
            Action<bool> _publishFinished;
            public PublishableStatusCallback(Action<bool> publishFinished)
            {
                _publishFinished = publishFinished;
            }
            public int PublishBegin(ref int pfContinue)
            {
                return VSConstants.S_OK;
            }

            public int PublishEnd(int fSuccess)
            {
                // Only a value of exactly 1 counts as success.
                _publishFinished(fSuccess == 1);
                return VSConstants.S_OK;
            }

            public int Tick(ref int pfContinue)
            {
                return VSConstants.S_OK;
            }
        }
    }
}
