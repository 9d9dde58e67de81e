/*
 * Subscribes to Visual Studio solution events for a PWAProject and forwards only the after-open
 * and after-load project notifications to it. The constructor registers through IVsSolution and
 * keeps the returned cookie; Dispose, or the finalizer, unregisters with that cookie and drops the
 * project, after which forwarded events return S_OK without doing anything. Every other event
 * returns S_OK, and the query events never cancel an unload or close.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using System;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Handles the IVsSolutionEvents events related to the ASP.NET Web Application project.
    /// </summary>
    class ProjectSolutionEvents : IVsSolutionEvents, IDisposable
    {
        private PWAProject _project;
        /// <summary>
        /// Zero means not registered; set by AdviseSolutionEvents and reset by Dispose so
        /// unregistration happens at most once.
        /// </summary>
        private uint _solutionEventsCookie;

        public ProjectSolutionEvents(PWAProject project)
        {
            this._project = project;
            var solution = Renvilia.VisualStudio.Shell.Services.GetService<IVsSolution>(_project);
            if (solution != null)
            {
                // Without an IVsSolution service the cookie stays zero and no events arrive.
                solution.AdviseSolutionEvents(this, out _solutionEventsCookie);
            }
        }

        ~ProjectSolutionEvents()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Dispose can run more than once; these checks make later calls do nothing beyond
            // suppressing finalization.
            if (_solutionEventsCookie != 0)
            {
                if (_project != null)
                {
                    var solution = Renvilia.VisualStudio.Shell.Services.GetService<IVsSolution>(_project);
                    if (solution != null)
                    {
                        solution.UnadviseSolutionEvents(_solutionEventsCookie);
                    }
                }
                _solutionEventsCookie = 0;
            }
            _project = null;
            // Finalization is suppressed after explicit disposal, so the finalizer path only runs
            // for instances never disposed.
            GC.SuppressFinalize(this);
        }

        #region IVsSolutionEvents Members

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            int hr = VSConstants.S_OK;
            if (_project != null)
            {
                // The project's own HRESULT is passed back to the shell.
                hr = _project.OnAfterOpenProject(pHierarchy, fAdded);
            }
            return hr;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            int hr = VSConstants.S_OK;
            if (_project != null)
            {
                hr = _project.OnAfterLoadProject(pStubHierarchy, pRealHierarchy);
            }
            return hr;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            // Leaving pfCancel at 0 lets the unload proceed.
            pfCancel = 0;
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            pfCancel = 0;
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            pfCancel = 0;
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
