/*
 * Keeps one process-wide registry of the solution's projects, keyed by hierarchy, and serves PHAR
 * entry extraction over them. Initialize runs its setup once: on the UI thread it subscribes to
 * solution events and adds every loaded project. After that, open, close, load and unload events
 * add or remove ProjectHierarchy instances, and each added project queues its PHP files.
 * ResolveProject looks for a document's project first among the known projects and then asks the
 * shell, adding the project when needed. Dispose unsubscribes, removes every project while raising
 * ProjectRemoved, and disposes the language client.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.LanguageClient;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// The projects of the open solution, as <see cref="ProjectHierarchy"/> code models; also the service that extracts PHAR entries.
    /// </summary>
    internal sealed class SolutionHierarchy : IVsSolutionEvents, PHP.VisualStudio.Language.Immutable.IPharFileService, IDisposable
    {
        /// <summary>
        /// Set once through GetInstance and read there without a lock.
        /// </summary>
        static SolutionHierarchy s_instance;

        /// <summary>Extensions of files that are always PHP, whatever editor the user chose for them.</summary>
        static readonly string[] s_phpExtensions = { ".php", ".phtml", ".php3", ".php4", ".php5", ".php7", ".php8", ".phpt", ".inc" };

        /// <summary>
        /// 0 before Initialize and 1 after; it is swapped atomically so that only the first caller
        /// does the setup.
        /// </summary>
        int _initialized;
        /// <summary>
        /// Kept for unadvising in Dispose; 0 while not subscribed.
        /// </summary>
        uint _solutionEventsCookie;
        ILanguageClientManager _languageClient;

        /// <summary>
        /// Gets the one instance.
        /// </summary>
        public static SolutionHierarchy GetInstance()
        {
            var instance = s_instance;
            if (instance == null)
            {
                // Two threads may each construct an instance, but CompareExchange stores only the
                // first, and both callers return the stored one. The constructor does nothing, so
                // the discarded instance holds no subscriptions.
                Interlocked.CompareExchange(ref s_instance, new SolutionHierarchy(), null);
                instance = s_instance;
            }

            return instance;
        }

        SolutionHierarchy()
        {
        }

        /// <summary>The projects of the solution by their hierarchies.</summary>
        public ConcurrentDictionary<IVsHierarchy, ProjectHierarchy> Projects { get; } = new ConcurrentDictionary<IVsHierarchy, ProjectHierarchy>();

        /// <summary>Raised after a project was added to <see cref="Projects"/>.</summary>
        public event EventHandler<ProjectEvent> ProjectAdded;

        /// <summary>Raised after a project was removed from <see cref="Projects"/>.</summary>
        public event EventHandler<ProjectEvent> ProjectRemoved;

        /// <summary>The solution; <c>null</c> before <see cref="Initialize"/>.</summary>
        public IVsSolution VsSolution { get; private set; }

        /// <summary>
        /// The client of the language servers that the MEF-exported <see cref="ILanguageServerResolver"/>s resolve, started on first use.
        /// </summary>
        public ILanguageClientManager LanguageClient
        {
            get
            {
                if (_languageClient == null)
                {
                    // Without a component model the resolvers are null and are passed on as such.
                    var resolvers = Services.ComponentModel?.GetExtensions<ILanguageServerResolver>();
                    // Racing callers may each start a client, but only the first one stored is
                    // kept and returned to every caller.
                    Interlocked.CompareExchange(ref _languageClient, LanguageClientManager.StartLanguageClient(null, resolvers), null);
                }

                return _languageClient;
            }
        }

        /// <summary>
        /// Follows the solution's events and adds its loaded projects; later calls do nothing.
        /// </summary>
        public void Initialize()
        {
            if (Interlocked.Exchange(ref _initialized, 1) != 0)
            {
                return;
            }

            // The solution service and its events are used on the UI thread, so the whole setup is
            // marshalled there. If the service is missing, _initialized stays 1 and later calls
            // still do nothing.
            Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(() =>
            {
                VsSolution = Services.GetService<IVsSolution, SVsSolution>();
                if (VsSolution == null)
                {
                    return;
                }

                ErrorHandler.ThrowOnFailure(VsSolution.AdviseSolutionEvents(this, out _solutionEventsCookie));

                var guid = Guid.Empty;
                // Only projects already loaded in the solution are enumerated; projects loaded
                // later arrive through OnAfterLoadProject.
                if (ErrorHandler.Succeeded(VsSolution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref guid, out var projects)))
                {
                    var hierarchies = new IVsHierarchy[1];
                    // Fetches one hierarchy at a time until the enumerator returns anything other
                    // than S_OK or fetches none.
                    while (projects.Next(1, hierarchies, out var fetched) == VSConstants.S_OK && fetched == 1)
                    {
                        AddProject(hierarchies[0]);
                    }
                }
            });
        }

        /// <summary>
        /// Whether <paramref name="path"/> is a PHP file: by its extension, or because the PHP editor is its default editor.
        /// </summary>
        public bool IsPhpFile(string path)
        {
            // Known extensions are answered without any service call.
            if (IsPhpFileName(path))
            {
                return true;
            }

            var extension = Path.GetExtension(path);
            // Otherwise the file counts as PHP when the registry's default editor for its
            // extension is the PHP editor factory. A missing registry service compares null with
            // the GUID and gives false.
            return !string.IsNullOrEmpty(extension)
                && Services.GetService<FileExtensionRegistryHelper>()?.GetDefaultEditor(extension) == PHP.VisualStudio.Language.Immutable.Constants.EditorFactoryGuid;
        }

        /// <summary>
        /// Whether <paramref name="path"/> has an extension of PHP files.
        /// </summary>
        public static bool IsPhpFileName(string path)
        {
            var extension = Path.GetExtension(path);
            // The comparison ignores case: "index.PHP" gives ".PHP", which matches ".php". A path
            // with no extension is never a PHP file name.
            return !string.IsNullOrEmpty(extension) && s_phpExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the project of <paramref name="hierarchy"/>; with <paramref name="ensureProjectLoaded"/> a project of the solution
        /// that is not known yet is added.
        /// </summary>
        public ProjectHierarchy LookupProjectByHierarchy(IVsHierarchy hierarchy, bool ensureProjectLoaded)
        {
            if (hierarchy == null)
            {
                return null;
            }

            // A known project is returned on any thread; only adding a new one needs the UI
            // thread.
            if (Projects.TryGetValue(hierarchy, out var project))
            {
                return project;
            }

            // AddProject can still return null for a hierarchy that has no project directory.
            return ensureProjectLoaded ? Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(() => AddProject(hierarchy)) : null;
        }

        /// <summary>
        /// Gets the project that contains the file of <paramref name="document"/>, or <c>null</c> for a file of no project.
        /// </summary>
        public IProjectContainer ResolveProject(ITextDocument document)
        {
            var path = document?.FilePath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // Makes sure the loaded projects are registered before they are searched.
            Initialize();

            // First, look for a known project whose GetNode already knows the path.
            foreach (var project in Projects.Values)
            {
                if (project.GetNode(path) != null)
                {
                    return project;
                }
            }

            // Otherwise ask the shell, on the UI thread, which hierarchy holds the document, and
            // add that project when it is not known yet. A document that is not found, or a result
            // that is not a hierarchy, gives null.
            return Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(() =>
            {
                var opendoc = Services.GetService<IVsUIShellOpenDocument, SVsUIShellOpenDocument>();
                if (opendoc != null &&
                    ErrorHandler.Succeeded(opendoc.IsDocumentInAProject(path, out var uihierarchy, out _, out _, out int found)) &&
                    found != 0 && uihierarchy is IVsHierarchy hierarchy)
                {
                    return (IProjectContainer)LookupProjectByHierarchy(hierarchy, true);
                }

                return null;
            });
        }

        ProjectHierarchy AddProject(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // solution folders and unloaded projects have no project directory
            if (hierarchy == null ||
                ErrorHandler.Failed(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out var dir)) ||
                !(dir is string) || string.IsNullOrEmpty((string)dir))
            {
                return null;
            }

            // GetOrAdd keeps a project that is already known, but LoadFiles and ProjectAdded still
            // run on every call. For example, after Initialize's enumeration, a later
            // OnAfterOpenProject for the same hierarchy queues its files again.
            var project = Projects.GetOrAdd(hierarchy, h => new ProjectHierarchy(this, h));
            project.LoadFiles();
            GuardedOperations.RaiseEvent(this, ProjectAdded, new ProjectEvent(project));
            return project;
        }

        void RemoveProject(IVsHierarchy hierarchy)
        {
            // Because of TryRemove, ProjectRemoved fires and Dispose runs once per project, even
            // when several events name the same hierarchy. Handlers receive the project before it
            // is disposed.
            if (hierarchy != null && Projects.TryRemove(hierarchy, out var project))
            {
                GuardedOperations.RaiseEvent(this, ProjectRemoved, new ProjectEvent(project));
                project.Dispose();
            }
        }

        #region IPharFileService

        public string TryExtractPharFileToTemp(string pharfileentry)
        {
            // phar://C:/path/file.phar/entry/path.php
            if (pharfileentry == null || !pharfileentry.StartsWith(PharProjectContainer.PharFileScheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Backslashes become slashes so that the ".phar/" search also works for Windows paths.
            var path = pharfileentry.Substring(PharProjectContainer.PharFileScheme.Length).Replace('\\', '/');
            // The first ".phar/" ends the archive path, so a directory whose name contains
            // ".phar/" splits the path at that earlier point.
            int pharEnd = path.IndexOf(".phar/", StringComparison.OrdinalIgnoreCase);
            if (pharEnd < 0)
            {
                return null;
            }

            // For example, the remaining path "C:/lib/a.phar/src/x.php" gives pharPath
            // "C:/lib/a.phar" and entry "src/x.php".
            var pharPath = path.Substring(0, pharEnd + ".phar".Length);
            var entry = path.Substring(pharEnd + ".phar/".Length);

            // The first project that references the archive extracts the entry; when none does,
            // the result is null.
            foreach (var project in Projects.Values)
            {
                if (project.GetPharFile(pharPath) is PharProject phar)
                {
                    return phar.ExtractEntryToTemp(entry);
                }
            }

            return null;
        }

        public bool TryTempPathToFullPharPath(string temppath, out string fullpharpath)
        {
            fullpharpath = null;
            // A null path gives false; otherwise the lookup uses the static map that
            // ExtractEntryToTemp fills.
            return temppath != null && PharProject.TryTempPathToFullPharPath(temppath, out fullpharpath);
        }

        #endregion

        #region IVsSolutionEvents

        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            AddProject(pHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            RemoveProject(pHierarchy);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A load replaces the placeholder stub hierarchy with the real one, so the stub's entry,
        /// if any, is removed before the real project is added.
        /// </summary>
        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            RemoveProject(pStubHierarchy);
            AddProject(pRealHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            // An unloaded project leaves the model; the stub that replaces it is not added.
            RemoveProject(pRealHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            // The keys are copied into a snapshot first because RemoveProject changes the
            // dictionary during the loop.
            foreach (var hierarchy in Projects.Keys.ToArray())
            {
                RemoveProject(hierarchy);
            }

            return VSConstants.S_OK;
        }

        #endregion

        public void Dispose()
        {
            // The unadvise is skipped when Initialize never subscribed.
            if (_solutionEventsCookie != 0 && VsSolution != null)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                VsSolution.UnadviseSolutionEvents(_solutionEventsCookie);
                _solutionEventsCookie = 0;
            }

            foreach (var hierarchy in Projects.Keys.ToArray())
            {
                RemoveProject(hierarchy);
            }

            // A client exists only if LanguageClient was read at least once.
            _languageClient?.Dispose();
        }
    }
}
