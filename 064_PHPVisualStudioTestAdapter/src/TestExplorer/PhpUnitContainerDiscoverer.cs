/*
 * Supplies the Visual Studio Test Explorer with one test container per PHPUnit configuration file
 * found in the loaded projects, or in the opened folder when no project was added. Each tracked
 * project or folder gets a ProjectContainer keyed by its hierarchy reference, and solution and
 * folder events add, remove or clear these. A ProjectContainer scans its directory on the thread
 * pool and then follows a FileSystemWatcher. It keeps a map from config path to PhpTestContainer
 * and writes a small .phpunit file under .vs\TestAdapter holding the config's path. Each change
 * calls OnUpdate, which asks DelayAction to raise TestContainersUpdated after 3000 ms; the host
 * then reads TestContainers.
 */
using Renvilia.PHP.TestAdapter.PHPUnit;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.XPath;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// Container for solution, projects and folder with php-unit config files, used for the PhpUnit test providers.
    /// </summary>
    [Export(typeof(ITestContainerDiscoverer))]
    [ComVisible(true)]
    sealed class PhpUnitContainerDiscoverer : ITestContainerDiscoverer, IDisposable, IVsSolutionEvents, IVsSolutionEvents7
    {
        #region Fields & Constants

        /// <summary>
        /// Used for event subscription and open-folder queries. It is never null after
        /// construction, because the constructor throws instead.
        /// </summary>
        readonly IVsSolution _solution;
        /// <summary>
        /// One entry per tracked project. The open-folder entry uses default(ProjectKey), whose
        /// null hierarchy cannot equal any real project's key.
        /// </summary>
        readonly ConcurrentDictionary<ProjectKey, ProjectContainer> _projects = new ConcurrentDictionary<ProjectKey, ProjectContainer>();

        /// <summary>
        /// Last state reported through IOperationState.StateChanged.
        /// </summary>
        TestOperationStates _testState;
        /// <summary>
        /// Nonzero only while subscribed to solution events; Dispose uses it to unsubscribe once.
        /// </summary>
        uint _solutionEventsCookie = 0u;
        /// <summary>
        /// Shared by every ProjectContainer, so changes from all projects go through the same
        /// InvokeAfter call before TestContainersUpdated is raised.
        /// </summary>
        readonly DelayAction _lazyUpdateEvent;
        const int LazyUpdateDelayMs = 3000;

        #endregion

        #region Construction & Destruction

        [ImportingConstructor]
        PhpUnitContainerDiscoverer(
            [Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider,
            [Import(typeof(IOperationState))] IOperationState operationState)
        {
            // A missing solution service aborts construction with InvalidOperationException.
            this._solution = (IVsSolution)serviceProvider.GetService(typeof(SVsSolution)) ?? throw new InvalidOperationException("Cannot get SVsSolution service.");

            // The returned cookie is kept for UnadviseSolutionEvents in Dispose.
            this._solution.AdviseSolutionEvents(this, out _solutionEventsCookie);

            // The sender passed to the delayed handler is ignored, and this discoverer is reported
            // as the sender instead.
            _lazyUpdateEvent = new DelayAction((object sender, EventArgs args) => TestContainersUpdated?.Invoke(this, EventArgs.Empty));

            foreach (var pProject in VsSolutionHelper.EnumerateLoadedTestProjects(this._solution))
            {
                // Items that are not hierarchies become null and are skipped by TryAddProject.
                TryAddProject(pProject as IVsHierarchy);
            }
            // Runs after the project scan, so folder mode applies only if that scan added nothing.
            TryInitFolderProject();

            operationState.StateChanged += (sender, e) => this._testState = e.State;
        }

        void TryInitFolderProject()
        {
            // Because it acts only when the map is empty, repeated calls from open-solution and
            // open-folder events never add a second folder entry.
            if (_projects.Count == 0 && IsOpenFolder(out var folderpath))
            {
                _projects[default(ProjectKey)] = new ProjectContainer(this, folderpath);
            }
        }

        bool IsOpenFolder(out string folderpath)
        {
            // Folder mode counts only when GetProperty succeeds and reports true. The solution
            // directory from GetSolutionInfo then becomes the root path.
            if (_solution != null &&
                ErrorHandler.Succeeded(_solution.GetProperty((int)__VSPROPID7.VSPROPID_IsInOpenFolderMode, out var value)) &&
                (bool)value)
            {
                _solution.GetSolutionInfo(out folderpath, out _, out _);
                return true;
            }
            else
            {
                folderpath = null;
                return false;
            }
        }

        void DisposeProjects()
        {
            // Each container stops its watcher before the map is emptied. The fake .phpunit files
            // on disk are left in place.
            foreach (var pair in _projects)
            {
                pair.Value.Dispose();
            }
            _projects.Clear();
        }

        void TryAddProject(IVsHierarchy pHierarchy)
        {
            if (pHierarchy != null)
            {
                // GetOrAdd keeps an existing entry, so repeated open and load events for the same
                // hierarchy create one container.
                _projects.GetOrAdd(new ProjectKey(pHierarchy), hier => new ProjectContainer(this, hier.ProjectHier));
            }
        }

        bool TryRemoveProject(IVsHierarchy pHierarchy)
        {
            // Only a container that was actually removed is disposed; an unknown or null hierarchy
            // returns false.
            if (pHierarchy != null && _projects.TryRemove(new ProjectKey(pHierarchy), out var container))
            {
                container.Dispose();
                return true;
            }

            return false;
        }

        void OnUpdate(ProjectContainer sender)
        {
            // Changes from every project funnel into this one call with the 3000 ms delay.
            _lazyUpdateEvent.InvokeAfter(LazyUpdateDelayMs);
        }
        #endregion

        #region IDisposable

        void IDisposable.Dispose()
        {
            // Disposed first, before the projects it would report on are torn down.
            _lazyUpdateEvent.Dispose();

            if (_solutionEventsCookie != 0u)
            {
                _solution.UnadviseSolutionEvents(_solutionEventsCookie);
                // Resetting the cookie makes a second Dispose skip the unsubscribe.
                _solutionEventsCookie = 0u;
            }

            DisposeProjects();
        }
        #endregion

        #region ITestContainerDiscoverer

        public Uri ExecutorUri => Constants.ExecutorUri;

        public event EventHandler TestContainersUpdated;

        public IEnumerable<ITestContainer> TestContainers
        {
            // Lazy: each enumeration runs every ProjectContainer's TestContainers getter again,
            // which renames colliding sources and rewrites the fake files.
            get => _projects.SelectMany(pair => pair.Value.TestContainers);
        }

        #endregion

        #region IVsSolutionEvents

        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            // Null hierarchies are ignored by TryAddProject.
            TryAddProject(pHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            TryRemoveProject(pHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            // Adds the real hierarchy that replaces the stub; the stub itself is never tracked.
            TryAddProject(pRealHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            // The removal key compares by reference, so only the same hierarchy object that was
            // added is found.
            TryRemoveProject(pRealHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            // Covers solutions opened after construction. It does nothing unless no project is
            // tracked and the solution is in open-folder mode.
            TryInitFolderProject();
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            // Disposes and drops every project and folder container when the solution closes.
            DisposeProjects();
            return VSConstants.S_OK;
        }
        #endregion

        #region IVsSolutionEvents7

        /// <summary>
        /// Same rule as at construction: a folder entry is added only while no project is tracked.
        /// </summary>
        void IVsSolutionEvents7.OnAfterOpenFolder(string folderPath) => TryInitFolderProject();
        void IVsSolutionEvents7.OnBeforeCloseFolder(string folderPath) => DisposeProjects();
        void IVsSolutionEvents7.OnQueryCloseFolder(string folderPath, ref int pfCancel) { }
        void IVsSolutionEvents7.OnAfterCloseFolder(string folderPath) { }
        void IVsSolutionEvents7.OnAfterLoadAllDeferredProjects() { }
        #endregion

        #region ProjectKey

        /// <summary>
        /// Hierarchy key compared by reference identity. ConcurrentDictionary's default comparer
        /// uses this IEquatable implementation, so lookups match only the same hierarchy object.
        /// </summary>
        struct ProjectKey : IEquatable<ProjectKey>
        {
            public IVsHierarchy ProjectHier { get; set; }

            public ProjectKey(IVsHierarchy pHier)
            {
                ProjectHier = pHier;
            }

            public bool Equals(ProjectKey other) => ((object)other.ProjectHier == (object)ProjectHier);

            /// <summary>
            /// A null hierarchy, as in the folder entry, hashes to 0.
            /// </summary>
            public override int GetHashCode() => ProjectHier?.GetHashCode() ?? 0;
        }
        #endregion

        #region ProjectContainer

        class ProjectContainer : IDisposable
        {
            /// <summary>
            /// Separates a base name from a numeric collision suffix, as in app`1.phpunit.
            /// </summary>
            const char CollisionSuffixDelimiter = '`';

            readonly PhpUnitContainerDiscoverer _discoverer;
            public string ProjectPath { get; }

            /// <summary>
            /// Maps each config file's full path to its container. It is written by watcher
            /// callbacks and the background scan, and read by TestContainers.
            /// </summary>
            readonly ConcurrentDictionary<string, PhpTestContainer> _containers = new ConcurrentDictionary<string, PhpTestContainer>();

            readonly FileSystemWatcher _fswatcher;

            #region Construction & Destruction

            public ProjectContainer(PhpUnitContainerDiscoverer discoverer, string projectpath)
            {
                _discoverer = discoverer ?? throw new ArgumentNullException(nameof(discoverer));
                // Trailing separators are trimmed, so C:\web\app\ becomes C:\web\app. GetFileName
                // then yields app, and the prefix length in GetFakeSource lines up. Null becomes
                // empty, which disables the watcher, the scan and the fake sources.
                ProjectPath = (projectpath ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The watcher is created before the scan is queued, so a file seen by both is
                // processed twice, and the second pass just replaces its container.
                _fswatcher = CreateWatcher(ProjectPath);

                // find all configs and links with info
                ThreadPool.QueueUserWorkItem((_) =>
                {
                    // The initial scan runs on the thread pool, so the constructor returns before
                    // any config is found.
                    GuardedOperations.Call(this, () => FindContainers(ProjectPath));
                });
            }

            /// <summary>
            /// The project root comes from the hierarchy's ProjectHome.
            /// </summary>
            public ProjectContainer(PhpUnitContainerDiscoverer discoverer, IVsHierarchy pProjectHierarchy)
                : this(discoverer, new VsHierarchyItem(pProjectHierarchy).ProjectHome)
            {

            }

            FileSystemWatcher CreateWatcher(string path)
            {
                // No path means no watcher; Dispose allows for the null.
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }

                try
                {
                    // Watches the whole directory tree for changes to file names, directory names
                    // and write times.
                    var fswatcher = new FileSystemWatcher(path)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                        EnableRaisingEvents = true,
                    };

                    fswatcher.Changed += (object sender, FileSystemEventArgs e) => ProcessFile(e.FullPath, false);
                    fswatcher.Deleted += (object sender, FileSystemEventArgs e) => ProcessFile(e.FullPath, true);
                    fswatcher.Created += (object sender, FileSystemEventArgs e) => ProcessFile(e.FullPath, false);
                    // A rename is handled as removal of the old path followed by discovery of the
                    // new one.
                    fswatcher.Renamed += (object sender, RenamedEventArgs e) => { ProcessFile(e.OldFullPath, true); ProcessFile(e.FullPath, false); };

                    return fswatcher;
                }
                catch
                {
                    // A failure here leaves the container without live updates, so only the
                    // initial scan fills it.
                    Debug.Fail("FileSystemWatcher('" + path + "') cannot be created. Probably a invalid project path.");
                    return null;
                }
            }

            #endregion

            #region FindContainers

            public IEnumerable<ITestContainer> TestContainers
            {
                get
                {
                    var containers = _containers.Values;

                    // ensure containers has unique .phpunit source
                    var set = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                    foreach (var container in containers)
                    {
                        int collision = 0;
                        // Sources are compared case-insensitively, and on a clash the name gets a
                        // suffix and is retried until unique. For example, a second app.phpunit
                        // becomes app`1.phpunit; if that is taken too, the `1 is stripped and
                        // app`2.phpunit is tried. The fake file is then written at the final name.
                        while (!set.Add(container.Source)) // add new file name
                        {
                            var dir = Path.GetDirectoryName(container.Source);
                            var name = Path.GetFileNameWithoutExtension(container.Source);

                            // remove existing suffix
                            var p = name.LastIndexOf(CollisionSuffixDelimiter);
                            if (p >= 0) name = name.Remove(p);

                            // Source is changed on the container itself, so the suffixed path
                            // stays with it across later enumerations.
                            container.Source = Path.Combine(dir, $"{name}{CollisionSuffixDelimiter}{++collision}.phpunit");
                        }

                        // (re)create fake file
                        WriteFakeSource(container.Source, container);
                    }

                    return containers;
                }
            }

            void FindContainers(string path)
            {
                // Skips empty paths, anything under the Windows directory and drive roots
                // (GetDirectoryName returns null for C:\), so a folder opened at a root is never
                // scanned recursively.
                if (string.IsNullOrEmpty(path) || path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.InvariantCultureIgnoreCase) || Path.GetDirectoryName(path) == null)
                {
                    return;
                }

                try
                {
                    // Only names starting with phpunit are examined, and ProcessFile decides which
                    // of them are configs. An access or IO error ends the rest of the scan but
                    // keeps the containers already found.
                    foreach (var fname in Directory.EnumerateFiles(path, "phpunit*", SearchOption.AllDirectories))
                    {
                        ProcessFile(fname, false);
                    }
                }
                catch (UnauthorizedAccessException) { } // ignore
                catch (IOException) { } // ignore
            }

            /// <summary>
            /// Returns true when the file changed the container set or touched a container; each
            /// true result also schedules an update.
            /// </summary>
            bool ProcessFile(string fpath, bool removed)
            {
                if (string.IsNullOrEmpty(fpath))
                {
                    return false;
                }

                // 1. remove ?
                if (removed && _containers.TryRemove(fpath, out var removedContainer))
                {
                    // Only a tracked config path is removed. A deleted path that is not tracked
                    // falls through and, if it ends in .php, may still touch a container.
                    DeleteFakeSource(fpath);
                    FireUpdate();
                    return true;
                }

                // 2.
                // is it a .phpunit.xml ?
                if (!removed && PHPUnitHelper.IsConfigFile(fpath))
                {
                    // A null fake source (no project path, a hidden folder or a vendor folder)
                    // leaves the config untracked.
                    var source = GetFakeSource(fpath);
                    if (source != null)
                    {
                        // Replaces any container for the same path, carrying the file's current
                        // last write time.
                        _containers[fpath] = new PhpTestContainer(_discoverer, source, fpath, File.GetLastWriteTimeUtc(fpath));
                        FireUpdate();
                        return true;
                    }
                }

                // 3.
                // is it a .php ?
                if (fpath.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                {
                    bool touched = false;

                    foreach (var pair in _containers)
                    {
                        // check links
                        if (PhpUnitParser.FindTestSuites(fpath, pair.Value.TestSuites).Any())
                        {
                            // Only the first container whose test suites match the file is
                            // touched, because the loop stops there.
                            pair.Value.Touch();
                            touched = true;
                            break;
                        }
                    }

                    if (touched)
                    {
                        FireUpdate();
                        return true;
                    }
                }

                return false;
            }
            #endregion

            #region Fake Source

            /// <summary>
            /// Gets fake source path to be displayed in the Test Explorer for a given .phpunit.xml file.
            /// </summary>
            /// <param name="phpunitpath">Absolute path to a parsed .phpunit.xml file.</param>
            /// <returns>Absolute path to a fake file to be used as test storage, or <c>null</c>.</returns>
            string GetFakeSource(string phpunitpath)
            {
                if (string.IsNullOrEmpty(ProjectPath) || string.IsNullOrEmpty(phpunitpath))
                {
                    return null;
                }

                // base path name purely to show it in the Test Explorer (as a last resort)
                var name = Path.GetFileName(ProjectPath);
                // The name defaults to the project folder's name, for example app for C:\web\app.
                if (string.IsNullOrEmpty(name))
                {
                    name = "phpunit.xml";
                }

                // With project C:\web\app: src\Mod\phpunit.xml gives app-src-Mod.phpunit,
                // tests\phpunit.xml keeps app.phpunit, and a root phpunit.xml.dist gives app
                // (dist).phpunit. Anything under .vs or vendor gives null.
                if (phpunitpath.StartsWith(ProjectPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    // generate name based on the "rest of path" otherwise (root is the project)
                    var rest = Path.GetDirectoryName(
                        phpunitpath.Substring(ProjectPath.Length).Trim(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));

                    if (!string.IsNullOrEmpty(rest))
                    {
                        if (rest[0] == '.')
                        {
                            // hidden folder, ignore the test output TestAdapter/fake file
                            return null;
                        }
                        else if (rest.StartsWith($"vendor{Path.DirectorySeparatorChar}", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // vendor folder, ignore test from external libraries
                            return null;
                        }
                        else if (!string.Equals(rest, "tests", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // <folder-tests-located>-phpunit.xml
                            name = name + "-" + rest.Replace(Path.DirectorySeparatorChar, '-').Trim('-', ' ', '.');
                        }
                    }
                }

                // dist/config
                if (phpunitpath.EndsWith(".dist", StringComparison.OrdinalIgnoreCase))
                {
                    name += " (dist)";
                }

                // All fake files sit in .vs\TestAdapter under the project root. Two configs that
                // map to the same name therefore collide there, and TestContainers separates them.
                return Path.Combine(ProjectPath, ".vs", "TestAdapter", name + ".phpunit");
            }

            void DeleteFakeSource(string phpunitpath)
            {
                // Recomputes the name that GetFakeSource gives for the config; a failed delete is
                // ignored.
                var path = GetFakeSource(phpunitpath);
                if (path != null)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {

                    }
                }
            }

            /// <summary>
            /// Writes the container to the fake source. Creates directories when needed.
            /// </summary>
            void WriteFakeSource(string source, PhpTestContainer container)
            {
                if (string.IsNullOrEmpty(source))
                {
                    return;
                }

                // Up to three tries with a 10 ms pause after each failure; if all fail, the file
                // is not written and no error is raised.
                const int attempts = 3;

                for (int attempt = 0; attempt < attempts; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(source));
                        // The fake file's only content is the config's path, which links the Test
                        // Explorer source back to the real configuration.
                        File.WriteAllText(source, container.PhpUnitPath);
                        break;
                    }
                    catch
                    {
                    }

                    // wait for a while
                    System.Threading.Thread.Sleep(10);
                }
            }

            #endregion

            void FireUpdate()
            {
                // Each change is handed to the discoverer's shared delayed update.
                _discoverer.OnUpdate(this);
            }

            #region IDisposable

            public void Dispose()
            {
                // The watcher may be null when no path, or an unusable one, was given.
                _fswatcher?.Dispose();
                _containers.Clear();
            }
            #endregion
        }
        #endregion
    }
}
