/*
 * Keeps a ProjectList in step with the solution and serves it to the object manager. The
 * constructor subscribes to the solution's project events and advises every project already
 * present, so that file updates and removals in each project reach the list. RegisterLibrary hands
 * the library to the object manager on the UI thread and keeps the cookie, and Dispose undoes both
 * the subscriptions and the registration. GetList2 answers with a search list carried by the
 * navigation info or with the project list, and most other library calls return fixed values or
 * E_NOTIMPL.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using PHP.VisualStudio.Language.Nodes.Project;
using IServiceProvider = System.IServiceProvider;

namespace PHP.VisualStudio.Language.Navigation
{
    /// <summary>
    /// The PHP library of the object browser and of the Find Symbol Results window: the projects of the solution with
    /// their namespaces, types and members.
    /// </summary>
    internal sealed class PhpLibrary : IVsSimpleLibrary2, IDisposable
    {
        /// <summary>
        /// Identity of the library, returned by GetGuid.
        /// </summary>
        static readonly Guid s_libraryGuid = new Guid(PHP.VisualStudio.Language.Immutable.Constants.PhpLibraryServiceGuidString);

        readonly IServiceProvider _site;
        readonly SolutionHierarchy _solution;
        readonly ProjectList _projects;
        /// <summary>
        /// One removal delegate per advised project, stored so that exactly that instance can be
        /// unsubscribed later; the keys also record which projects are advised, so TryAdd keeps a
        /// project from being subscribed twice.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentDictionary<ProjectHierarchy, Action<string>> _removedHandlers = new System.Collections.Concurrent.ConcurrentDictionary<ProjectHierarchy, Action<string>>();
        /// <summary>
        /// Zero means not registered: RegisterLibrary registers only while it is zero, and Dispose
        /// unregisters only when it is not.
        /// </summary>
        uint _cookie;

        public PhpLibrary(IServiceProvider site)
        {
            _site = site ?? throw new ArgumentNullException(nameof(site));
            _solution = SolutionHierarchy.GetInstance();
            _projects = new ProjectList(_solution);

            _solution.ProjectAdded += OnProjectAdded;
            _solution.ProjectRemoved += OnProjectRemoved;
            // The event handlers above only see projects added from now on, so the projects the
            // solution already has are advised here.
            foreach (var project in _solution.Projects.Values)
            {
                Advise(project);
            }
        }

        /// <summary>
        /// Registers the library with the object manager.
        /// </summary>
        public void RegisterLibrary()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A second call does nothing because the cookie is then nonzero, and without the
            // object manager service nothing is registered; a failing HRESULT from the
            // registration becomes an exception.
            if (_cookie == 0 && _site.GetService(typeof(SVsObjectManager)) is IVsObjectManager2 manager)
            {
                ErrorHandler.ThrowOnFailure(manager.RegisterSimpleLibrary(this, out _cookie));
            }
        }

        void OnProjectAdded(object sender, ProjectEvent e)
        {
            // Projects that are not a ProjectHierarchy are ignored, both here and on removal.
            if (e.Project is ProjectHierarchy project)
            {
                Advise(project);
                _projects.OnProjectAdded(project);
            }
        }

        void OnProjectRemoved(object sender, ProjectEvent e)
        {
            if (e.Project is ProjectHierarchy project)
            {
                // The method group matches the handler added in Advise, while the removal handler
                // must be taken out of the dictionary because only the stored lambda instance can
                // be unsubscribed.
                project.NodeUpdated -= OnNodeUpdated;
                if (_removedHandlers.TryRemove(project, out var removed))
                {
                    project.NodeRemoved -= removed;
                }

                _projects.OnProjectRemoved(project);
            }
        }

        /// <summary>
        /// Advise runs for existing projects and for each added one, so a project already known
        /// must not get a second pair of handlers.
        /// </summary>
        void Advise(ProjectHierarchy project)
        {
            // a project is advised once
            if (_removedHandlers.TryAdd(project, fileName => _projects.OnFileRemoved(project, fileName)))
            {
                project.NodeUpdated += OnNodeUpdated;
                // The delegate is read back from the dictionary so that the subscribed instance is
                // the one OnProjectRemoved and Dispose later remove.
                project.NodeRemoved += _removedHandlers[project];
            }
        }

        void OnNodeUpdated(IFileInfo file, string code, ContainerUpdateFlags flags)
        {
            if (file.Project is ProjectHierarchy project)
            {
                // Every update of a file is passed on as a file added, so the list receives the
                // file again each time it changes.
                _projects.OnFileAdded(project, file);
            }
        }

        #region IVsSimpleLibrary2

        public int GetSupportedCategoryFields2(int Category, out uint pgrfCatField)
        {
            // Reports which values of each category the library supports; an unknown category gets
            // 0 and still returns S_OK.
            switch (Category)
            {
                case (int)LIB_CATEGORY.LC_MEMBERTYPE:
                    pgrfCatField = (uint)(_LIBCAT_MEMBERTYPE.LCMT_METHOD | _LIBCAT_MEMBERTYPE.LCMT_FUNCTION | _LIBCAT_MEMBERTYPE.LCMT_PROPERTY |
                        _LIBCAT_MEMBERTYPE.LCMT_FIELD | _LIBCAT_MEMBERTYPE.LCMT_VARIABLE | _LIBCAT_MEMBERTYPE.LCMT_CONSTANT);
                    break;
                case (int)LIB_CATEGORY.LC_MEMBERACCESS:
                    pgrfCatField = (uint)(_LIBCAT_MEMBERACCESS.LCMA_PUBLIC | _LIBCAT_MEMBERACCESS.LCMA_PRIVATE |
                        _LIBCAT_MEMBERACCESS.LCMA_PROTECTED | _LIBCAT_MEMBERACCESS.LCMA_PACKAGE);
                    break;
                case (int)LIB_CATEGORY.LC_LISTTYPE:
                    pgrfCatField = (uint)(_LIB_LISTTYPE.LLT_PHYSICALCONTAINERS | _LIB_LISTTYPE.LLT_NAMESPACES | _LIB_LISTTYPE.LLT_CLASSES | _LIB_LISTTYPE.LLT_MEMBERS);
                    break;
                case (int)LIB_CATEGORY.LC_VISIBILITY:
                    pgrfCatField = (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;
                    break;
                case (int)LIB_CATEGORY.LC_NODETYPE:
                    pgrfCatField = (uint)_LIBCAT_NODETYPE.LCNT_PROJECT;
                    break;
                case (int)_LIB_CATEGORY2.LC_PHYSICALCONTAINERTYPE:
                    pgrfCatField = (uint)_LIBCAT_PHYSICALCONTAINERTYPE.LCPT_PROJECT;
                    break;
                case (int)_LIB_CATEGORY2.LC_HIERARCHYTYPE:
                    pgrfCatField = (uint)_LIBCAT_HIERARCHYTYPE.LCHT_UNKNOWN;
                    break;
                default:
                    pgrfCatField = 0;
                    break;
            }

            return VSConstants.S_OK;
        }

        public int GetList2(uint ListType, uint flags, VSOBSEARCHCRITERIA2[] pobSrch, out IVsSimpleObjectList2 ppIVsSimpleObjectList2)
        {
            // the results of a symbol search carry their own list (see NavigationHelpers.ShowFindSymbolResults)
            if (pobSrch != null && pobSrch.Length != 0 && pobSrch[0].pIVsNavInfo is ICustomSearchListProvider search)
            {
                ppIVsSimpleObjectList2 = search.GetSearchList();
                return VSConstants.S_OK;
            }

            // Only a request that includes physical containers is served, and it gets the project
            // list; any other list type returns S_FALSE with no list.
            if ((ListType & (uint)_LIB_LISTTYPE.LLT_PHYSICALCONTAINERS) != 0)
            {
                // The solution is initialized before its project list is handed out.
                _solution.Initialize();
                ppIVsSimpleObjectList2 = _projects;
                return VSConstants.S_OK;
            }

            ppIVsSimpleObjectList2 = null;
            return VSConstants.S_FALSE;
        }

        public int GetLibFlags2(out uint pgrfFlags)
        {
            pgrfFlags = (uint)_LIB_FLAGS.LF_PROJECT | (uint)_LIB_FLAGS2.LF_SUPPORTSLISTREFERENCES;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Delegated to the project list, whose counter tells the object manager when to refresh.
        /// </summary>
        public int UpdateCounter(out uint pCurUpdate) => _projects.UpdateCounter(out pCurUpdate);

        public int GetGuid(out Guid pguidLib)
        {
            pguidLib = s_libraryGuid;
            return VSConstants.S_OK;
        }

        public int GetSeparatorStringWithOwnership(out string pbstrSeparator)
        {
            // A backslash separates name parts, the same as the PHP namespace separator.
            pbstrSeparator = "\\";
            return VSConstants.S_OK;
        }

        public int LoadState(IStream pIStream, LIB_PERSISTTYPE lptType) => VSConstants.S_OK;

        public int SaveState(IStream pIStream, LIB_PERSISTTYPE lptType) => VSConstants.S_OK;

        public int GetBrowseContainersForHierarchy(IVsHierarchy pHierarchy, uint celt, VSBROWSECONTAINER[] rgBrowseContainers, uint[] pcActual)
        {
            // No browse containers are reported for any hierarchy, and pcActual may be null or
            // empty.
            if (pcActual != null && pcActual.Length != 0)
            {
                pcActual[0] = 0;
            }

            return VSConstants.S_OK;
        }

        public int AddBrowseContainer(VSCOMPONENTSELECTORDATA[] pcdComponent, ref uint pgrfOptions, out string pbstrComponentAdded)
        {
            pbstrComponentAdded = null;
            return VSConstants.E_NOTIMPL;
        }

        public int RemoveBrowseContainer(uint dwReserved, string pszLibName) => VSConstants.E_NOTIMPL;

        public int CreateNavInfo(SYMBOL_DESCRIPTION_NODE[] rgSymbolNodes, uint ulcNodes, out IVsNavInfo ppNavInfo)
        {
            ppNavInfo = null;
            return VSConstants.E_NOTIMPL;
        }

        #endregion

        public void Dispose()
        {
            _solution.ProjectAdded -= OnProjectAdded;
            _solution.ProjectRemoved -= OnProjectRemoved;
            // Detaches every project still advised, including those that never raised a removal
            // event.
            foreach (var pair in _removedHandlers)
            {
                pair.Key.NodeUpdated -= OnNodeUpdated;
                pair.Key.NodeRemoved -= pair.Value;
            }

            _removedHandlers.Clear();

            // Only a registered library is unregistered, so Dispose needs the UI thread only after
            // RegisterLibrary succeeded; resetting the cookie makes a second Dispose skip this
            // step.
            if (_cookie != 0)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                if (_site.GetService(typeof(SVsObjectManager)) is IVsObjectManager2 manager)
                {
                    manager.UnregisterLibrary(_cookie);
                }

                _cookie = 0;
            }
        }
    }
}
