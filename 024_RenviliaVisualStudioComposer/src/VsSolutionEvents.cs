/*
 * Subscribes to Visual Studio solution events and forwards project open, load, close and unload
 * notifications to the composer service. AdviseEvents registers with IVsSolution and keeps the
 * returned cookie. UnadviseEvents uses that cookie to unregister and then resets it, so repeated
 * calls to either method do nothing. Dispose and the finalizer both unadvise. All other solution
 * events return S_OK without acting.
 */
using System;
using Renvilia.PHP.Composer;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace Renvilia.VisualStudio.Composer
{
    sealed class VsSolutionEvents : IVsSolutionEvents, IDisposable
    {
        /// <summary>
        /// Zero means not subscribed; any other value is the cookie from AdviseSolutionEvents that
        /// unsubscribing requires.
        /// </summary>
        uint _dwSolutionEventsCookie;
        readonly ComposerService _composer;

        public VsSolutionEvents(ComposerService composer)
        {
            if (composer == null)
                throw new ArgumentNullException(nameof(composer));

            _composer = composer;
        }

        public void AdviseEvents()
        {
            // Skips registration if already subscribed, so the composer is not notified twice per
            // event.
            if (_dwSolutionEventsCookie == 0)
            {
                var solution = Services.GetService<IVsSolution, SVsSolution>();
                // If the solution service is unavailable, the cookie stays zero and a later call
                // can retry.
                if (solution != null)
                {
                    solution.AdviseSolutionEvents(this, out _dwSolutionEventsCookie);
                }
            }
        }

        public void UnadviseEvents()
        {
            if (_dwSolutionEventsCookie != 0)
            {
                var solution = Services.GetService<IVsSolution, SVsSolution>();
                if (solution != null)
                {
                    solution.UnadviseSolutionEvents(_dwSolutionEventsCookie);
                }
                // Reset even when the service could not be obtained, so the object counts as
                // unsubscribed afterwards.
                _dwSolutionEventsCookie = 0;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~VsSolutionEvents()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            UnadviseEvents();
            GC.SuppressFinalize(this);
        }

        #region IVsSolutionEvents implementation

        /// <summary>
        /// The real hierarchy is the project now loaded; it pairs with the ProjectClosed call in
        /// OnBeforeUnloadProject.
        /// </summary>
        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            _composer.ProjectOpened(pRealHierarchy);
            return VSConstants.S_OK;
        }

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            object obj;
            // A project whose root name cannot be read is skipped, but S_OK is still returned to
            // the shell.
            if (ErrorHandler.Failed(pHierarchy.GetProperty((uint)VSConstants.VSITEMID.Root, (int)__VSHPROPID.VSHPROPID_Name, out obj)))
            {
                return VSConstants.S_OK;
            }

            _composer.ProjectOpened(pHierarchy);
            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            // Paired with ProjectOpened from OnAfterOpenProject.
            _composer.ProjectClosed(pHierarchy);
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            _composer.ProjectClosed(pRealHierarchy);
            return VSConstants.S_OK;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
