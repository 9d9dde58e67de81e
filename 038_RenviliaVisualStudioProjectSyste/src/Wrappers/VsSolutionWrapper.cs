/*
 * Wraps the shell solution service and keeps the open solution's file path cached. The
 * constructor, run on the UI thread, hooks solution loading and unloading events and seeds the
 * cache. The handlers and forced refreshes all write it through UpdateSolutionFile, while readers
 * use a volatile read. Project queries enumerate hierarchies through the solution or automation
 * model and wrap each in a VsProjectWrapper that points back to this instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.WebTools.Shared.VS.VisualStudio;
using EnvDTE;
using System.IO;


namespace Renvilia.VisualStudio.ProjectSystem.Wrappers
{
    internal class VsSolutionWrapper : IVsSolutionWrapper
    {
        /// <summary>
        /// Lazily fetched by the Solution property.
        /// </summary>
        private IVsSolution _solution;
        /// <summary>
        /// Cached solution path, written only through UpdateSolutionFile, so it holds a path or an
        /// empty string once construction ends.
        /// </summary>
        private string _solutionFile;

        private IServiceProvider ServiceProvider { get; }
        private ISolutionEventsListener SolutionEventsListener { get; }

        /// <summary>
        /// Looks the service up on first use; a null result is looked up again next time.
        /// </summary>
        private IVsSolution Solution
        {
            get
            {
                if (_solution == null)
                {
                    _solution = ServiceProvider.GetService<IVsSolution, SVsSolution>();
                }

                return _solution;
            }
        }

        /// <summary>
        /// True only when the fully-loaded property query succeeds and its value is true.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(IsLoaded));
                object value;
                return Microsoft.VisualStudio.ErrorHandler.Succeeded(Solution.GetProperty((int)__VSPROPID4.VSPROPID_IsSolutionFullyLoaded, out value)) && ((bool)value == true);
            }
        }

        /// <summary>
        /// Handlers are attached before the current path is read, so the cache starts filled even
        /// when a solution was already open.
        /// </summary>
        public VsSolutionWrapper(IServiceProvider serviceProvider, ISolutionEventsListener solutionEventsListener)
        {
            ServiceProvider = serviceProvider;
            SolutionEventsListener = solutionEventsListener;

            ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            SolutionEventsListener.SolutionLoading += OnSolutionLoading;
            SolutionEventsListener.SolutionUnloaded += OnSolutionUnloaded;

            // Inside this class GetSolutionFile() binds to the private parameterless overload,
            // which queries the solution directly.
            UpdateSolutionFile(GetSolutionFile());
        }

        /// <summary>
        /// Takes the path from the event arguments rather than querying the solution.
        /// </summary>
        private void OnSolutionLoading(object sender, SolutionLoadingEventArgs e)
        {
            UpdateSolutionFile(e.SolutionFile);
        }

        /// <summary>
        /// Clears the cache; UpdateSolutionFile turns null into an empty string.
        /// </summary>
        private void OnSolutionUnloaded(object sender, EventArgs e)
        {
            UpdateSolutionFile(null);
        }

        /// <summary>
        /// Reads startup project unique names from the automation model and resolves each through
        /// the solution. Names with no hierarchy are skipped, so two names with one unresolved give
        /// one wrapper. A missing automation object or a non-array value gives an empty list.
        /// </summary>
        public List<IVsProjectWrapper> GetStartupProjects()
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetStartupProjects");
            var startupProjects = new List<IVsProjectWrapper>();

            DTE dte = ServiceProvider.GetService<EnvDTE.DTE, EnvDTE.DTE>();
            if (dte != null)
            {
                Array startupProjectsUniqueNames = dte.Solution.SolutionBuild.StartupProjects as Array;
                if (startupProjectsUniqueNames != null)
                {   
                    var solution = ServiceProvider.GetService<IVsSolution, SVsSolution>();
                    foreach (string startupProjectsUniqueName in startupProjectsUniqueNames)
                    {         
                        // The HRESULT is not checked; a null hierarchy is what causes a skip.
                        solution.GetProjectOfUniqueName(startupProjectsUniqueName, out var hierarchy);
                        if (hierarchy != null)
                        {
                            startupProjects.Add(new VsProjectWrapper(ServiceProvider, hierarchy, this));
                        }
                    }

                    return startupProjects;
                }
            }

            return startupProjects;
        }

        /// <summary>
        /// Asks the solution for its file; the directory and options outputs are discarded.
        /// </summary>
        private string GetSolutionFile()
        {
            Solution.GetSolutionInfo(out _, out var solutionFile, out _);
            return solutionFile;
        }

        /// <summary>
        /// Null becomes an empty string, and the exchange publishes the new value atomically to
        /// readers on other threads.
        /// </summary>
        private void UpdateSolutionFile(string solutionFile)
        {
            Interlocked.Exchange(ref _solutionFile, solutionFile ?? string.Empty);
        }

        /// <summary>
        /// The UI thread is needed only when forceRefresh asks for a fresh query; otherwise the
        /// cached value is returned from any thread.
        /// </summary>
        public string GetSolutionFile(bool forceRefresh = false)
        {
            if (forceRefresh)
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(GetSolutionFile));
                UpdateSolutionFile(GetSolutionFile());
            }

            // A volatile read gives the latest stored value without writing to the field. The value returned is
            // the cached path, or an empty string when no solution is open.
            return Volatile.Read(ref _solutionFile) ?? string.Empty;
        }

        /// <summary>
        /// For example a solution file "C:\src\App.sln" gives "C:\src"; with no solution open the
        /// result is an empty string.
        /// </summary>
        public string GetSolutionFolder(bool forceRefresh = false)
        {
            string solutionFile = GetSolutionFile(forceRefresh);
            if (!string.IsNullOrEmpty(solutionFile))
            {
                return Path.GetDirectoryName(solutionFile);
            }

            return String.Empty;
        }

        /// <summary>
        /// Includes unloaded projects and keeps only web projects.
        /// </summary>
        public IList<IVsProjectWrapper> GetWebProjects()
        {
            return GetProjects(/* includeUnloadedProjects */ true, /* webOnly */ true);
        }

        /// <summary>
        /// Reads the root item's extensibility object and returns it as an automation Project, or
        /// null when it is not one.
        /// </summary>
        public static Project GetDTEProject(IVsHierarchy hierarchy)
        {
            if (hierarchy == null)
            {
                throw new ArgumentNullException("hierarchy");
            }


            hierarchy.GetProperty(
                VSConstants.VSITEMID_ROOT,
                (int)__VSHPROPID.VSHPROPID_ExtObject,
                out var project);

            return project as Project;
        }

        /// <summary>
        /// Returns null when the solution cannot enumerate projects. Otherwise it gathers
        /// hierarchies, optionally only web ones, then keeps those whose automation Project exists
        /// and has a non-empty FullName.
        /// </summary>
        private IList<IVsProjectWrapper> GetProjects(bool includeUnloadedProjects, bool webOnly)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetProjects));
            var guid = Guid.Empty;

            // Unloaded projects are enumerated only when includeUnloadedProjects is true.
            __VSENUMPROJFLAGS grfEnumFlags = (!includeUnloadedProjects) ?
                 __VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION :
                 __VSENUMPROJFLAGS.EPF_ALLINSOLUTION;

            if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(Solution.GetProjectEnum(
                (uint)grfEnumFlags,
                ref guid,
                out var projectEnumerator)))
            {
                return null;
            }

            var projects = new List<IVsHierarchy>();
            var hierarchies = new IVsHierarchy[1];
            // Fetches one hierarchy at a time and stops on any result other than S_OK or when
            // nothing was fetched.
            while (projectEnumerator.Next(1, hierarchies, out var fetched) == VSConstants.S_OK && fetched != 0)
            {
                if (webOnly)
                {
                    if (hierarchies[0].IsWebProject())
                    {
                        projects.Add(hierarchies[0]);
                    }
                }
                else
                {
                    projects.Add(hierarchies[0]);
                }
            }

            // Holds the wrappers whether or not webOnly filtered the list.
            var webProjects = new List<IVsProjectWrapper>();
            foreach (IVsHierarchy hierarchy in projects)
            {
                var prj = GetDTEProject(hierarchy);
                if ((prj != null) && !string.IsNullOrEmpty(prj.FullName))
                {
                    webProjects.Add(new VsProjectWrapper(ServiceProvider, hierarchy, this));
                }
            }

            return webProjects;
        }
    }
}
