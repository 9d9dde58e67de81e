/*
 * Implements the shell's publishable configuration: it answers whether a publish can start, runs
 * one Publisher in a background task and reports begin and end to the status callbacks advised
 * through cookies. The running task in _publishing is the shared state that QueryStartPublish,
 * QueryStatusPublish and StopPublish all read. _cancellation holds the token source of the latest
 * run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish
{
    /// <summary>
    /// The project configuration's publish step: publishes the project with the given profile, or its
    /// last used one, in the background and tells the advised callbacks when it starts and ends.
    /// </summary>
    internal sealed class PublishProjectCfg : IVsPublishableProjectCfg
    {
        private readonly IPhpPublishableProject _project;
        private readonly string _profileName;
        private readonly Dictionary<uint, IVsPublishableProjectStatusCallback> _callbacks = new Dictionary<uint, IVsPublishableProjectStatusCallback>();
        /// <summary>
        /// Cookies start at 1 and go up by one per advise, so each stays distinct while the counter
        /// does not wrap.
        /// </summary>
        private uint _nextCookie = 1;
        private CancellationTokenSource _cancellation;
        private Task _publishing = Task.CompletedTask;

        public PublishProjectCfg(IPhpPublishableProject project, string profileName = null)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _profileName = profileName;
        }

        public int AdvisePublishStatusCallback(IVsPublishableProjectStatusCallback pIVsPublishStatusCallback, out uint pdwCookie)
        {
            lock (_callbacks)
            {
                pdwCookie = _nextCookie++;
                _callbacks[pdwCookie] = pIVsPublishStatusCallback;
            }
            return VSConstants.S_OK;
        }

        public int UnadvisePublishStatusCallback(uint dwCookie)
        {
            lock (_callbacks)
            {
                _callbacks.Remove(dwCookie);
            }
            return VSConstants.S_OK;
        }

        private string ProfileName => _profileName ?? _project.LastUsedProfileName;

        private IVsPublishableProjectStatusCallback[] Callbacks
        {
            get
            {
                lock (_callbacks)
                {
                    // A copy is taken under the lock, so a callback that unadvises while being
                    // notified does not change the collection being walked.
                    return new List<IVsPublishableProjectStatusCallback>(_callbacks.Values).ToArray();
                }
            }
        }

        /// <summary>
        /// A publish can start when the project has a profile to publish with and none runs.
        /// </summary>
        public int QueryStartPublish(uint dwOptions, int[] pfCanPublish, int[] pfReserved)
        {
            if (pfCanPublish != null && pfCanPublish.Length > 0)
            {
                // Gives 1 only when the last run has finished and a profile name, either given or
                // last used, is not empty.
                pfCanPublish[0] = _publishing.IsCompleted && !string.IsNullOrEmpty(ProfileName) ? 1 : 0;
            }
            return VSConstants.S_OK;
        }

        public int QueryStatusPublish(out int pfPublishDone)
        {
            pfPublishDone = _publishing.IsCompleted ? 1 : 0;
            return VSConstants.S_OK;
        }

        public int StartPublish(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            // The name is read once, so the background run keeps using it even if the last used
            // profile changes meanwhile.
            var profileName = ProfileName;
            var logger = new PublishLogger(pIVsOutputWindowPane);
            if (string.IsNullOrEmpty(profileName))
            {
                // This fails before any callback hears PublishBegin, so no PublishEnd is owed.
                logger.LogMessage("Publish can't start. No publish profile selected.");
                return VSConstants.E_FAIL;
            }

            foreach (var callback in Callbacks)
            {
                int proceed = 1;
                callback.PublishBegin(ref proceed);
            }

            // The local copy ties this run to its own token even if a later start replaces the
            // field.
            var cancellation = _cancellation = new CancellationTokenSource();
            _publishing = Task.Run(async () =>
            {
                var success = false;
                try
                {
                    await new Publisher(_project, profileName, logger).PublishAsync(null, cancellation.Token).ConfigureAwait(false);
                    success = true;
                }
                catch (Exception ex)
                {
                    // Every exception, cancellation included, is logged and turns into a
                    // PublishEnd of 0, so the task itself ends without a fault.
                    logger.LogMessage(ex.Message);
                }

                foreach (var callback in Callbacks)
                {
                    callback.PublishEnd(success ? 1 : 0);
                }
            });

            return VSConstants.S_OK;
        }

        public int StopPublish(int fSync)
        {
            _cancellation?.Cancel();
            if (fSync != 0)
            {
                // With a synchronous stop, the caller blocks until the run, with its PublishEnd
                // calls, has finished.
                try { _publishing.Wait(); } catch (AggregateException) { }
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Publishing has no properties of its own.
        /// </summary>
        public int GetPublishProperty(uint propid, out object pvar)
        {
            pvar = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The profile decides the target, so the publish goes on without asking.
        /// </summary>
        public int ShowPublishPrompt(out int pfContinue)
        {
            pfContinue = 1;
            return VSConstants.S_OK;
        }

        public int ShowManageUI()
        {
            // Opens the publish dialog for the project; the result is S_OK whatever happens in the
            // dialog.
            PhpPublish.ShowPublishDialog(_project);
            return VSConstants.S_OK;
        }
    }
}
