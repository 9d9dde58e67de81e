using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Searches the content of VS Hierarchy and enumerates files or finds items by path.
    /// </summary>
    public class VsHierarchyContentService : IProjectFolderContentService
    {
        /// <summary>
        /// <see cref="IVsHierarchy"/>.
        /// </summary>
        public IVsHierarchy VsHierarchy { get; }

        readonly IProjectFolderContentService _underlyingContentService;
        readonly Func<IVsHierarchy, uint, bool> _predicate;

        /// <summary>
        /// Absolute path to the project/root folder.
        /// </summary>
        public string FullPath { get; }

        /// <summary>
        /// Raised when the underlying content service reports a change.
        /// </summary>
        public event EventHandler<FolderContentChangedEventArgs> FileEvent;

        static Func<IVsHierarchy, uint, bool> s_alwaysTruePredicate => (f, i) => true;

        /// <summary>
        /// Remembers the underlying content service.
        /// </summary>
        /// <param name="project">Project <see cref="IVsHierarchy"/>.</param>
        /// <param name="predicate">Optional. Hierarchy and item id filter.</param>
        public VsHierarchyContentService(IVsHierarchy project, Func<IVsHierarchy, uint, bool> predicate = null)
        {
            // use PHP project. It caches found items and implements searching symbols in its items.
            // If there is no PHP project available, then we search VsHierarchy directly.
            var phpproj = ShellUtils.GetUIThread().Invoke(() => ShellUtils.GetPhpProject(project));

            // Prefers the PHP project when it is also an IVsHierarchy, else the given hierarchy.
            // Throws only when neither yields one.
            this.VsHierarchy = phpproj as IVsHierarchy ?? project ?? throw new ArgumentNullException(nameof(project));
            _predicate = predicate ?? s_alwaysTruePredicate;
            // Hierarchy and project properties are read on the UI thread. FullPath is null when
            // neither ProjectHome nor a string ProjectDir is available.
            this.FullPath = ShellUtils.GetUIThread().Invoke(() =>
            {
                if (phpproj != null)
                {
                    return phpproj.ProjectHome;
                }

                if (ErrorHandler.Succeeded(this.VsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectDir, out var propvalue)))
                {
                    if (propvalue is string phpHomePhysical)
                    {
                        return phpHomePhysical;
                    }
                }

                return null;
            });

            // The underlying service is created only for a non-empty, rooted path with no invalid
            // characters. Otherwise it stays null, FileEvent is never raised, and Dispose does
            // nothing.
            if (!string.IsNullOrEmpty(FullPath)
                && FullPath.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(FullPath))
            {
                _underlyingContentService = ProjectFolderContentServiceProvider.CreateService(FullPath, true);

                // Re-raises with the underlying service as sender, so handlers see that object
                // rather than this one.
                _underlyingContentService.FileEvent += (s, e) => FileEvent?.Invoke(s, e);
            }
        }

        /// <summary>
        /// Releases underlying content service.
        /// </summary>
        public void Dispose()
        {
            if (_underlyingContentService != null)
            {
                _underlyingContentService.Dispose();
            }
        }

        /// <summary>
        /// Enumerates files in current container and calls <paramref name="callback"/> for every file path.
        /// </summary>
        /// <param name="callback">Action to call with path.</param>
        /// <param name="subpath">Optional. Enumeration starts in the given folder path.</param>
        /// <param name="filter">Optional. File extension without prefix simple search pattern for filenames.</param>
        /// <param name="predicate">Optional. Called for every path in order to check for conditions.</param>
        /// <param name="cancellation">Cancellation token.</param>
        public void EnumerateFiles(Action<string> callback, string subpath = null, string filter = null, Func<string, bool> predicate = null, CancellationToken cancellation = default(CancellationToken))
        {
            // Stays at the root when no subpath is given or the hierarchy is not an IVsProject.
            uint pathroot = VSConstants.VSITEMID_ROOT;
            if (subpath != null)
            {
                if (VsHierarchy is IVsProject vsProject)
                {
                    vsProject.IsDocumentInProject(subpath, out _, null, out pathroot);
                }
            }

            Func<string, uint, bool> itempredicate = null;
            if (!string.IsNullOrEmpty(filter))
            {
                // Examples: ".php" matches paths ending in .php. "*.php" drops the star and
                // matches the same way. A bare "*" leaves an empty suffix and matches every path.
                // "index.php" must equal the last path segment.
                if (filter[0] == '.')
                {
                    itempredicate = (path, _) => path.EndsWith(filter, StringComparison.OrdinalIgnoreCase);
                }
                else if (filter[0] == '*')
                {
                    itempredicate = (path, _) => path.AsSpan().EndsWith(filter.AsSpan(1), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // filename
                    itempredicate = (path, _) =>
                    {
                        // With no separator LastIndexOfAny gives -1, so the whole path is compared
                        // as the file name.
                        var lastSlash = path.AsSpan().LastIndexOfAny('/', '\\');
                        return path.AsSpan(lastSlash + 1).Equals(filter.AsSpan(), StringComparison.OrdinalIgnoreCase);
                    };
                }
            }

            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            // The extension or name filter runs inside the walk, and the caller's predicate runs
            // afterwards. Cancellation is checked before each item, so no callback follows a seen
            // request.
            foreach (var item in EnumerateFiles(pathroot, itempredicate))
            {
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }

                if (predicate == null || predicate(item))
                {
                    callback(item);
                }
            }
        }

        /// <summary>
        /// Inner content enumeration, optional <paramref name="ext"/> filter.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string ext) => EnumerateFiles(predicate: (path, itemuid) => string.IsNullOrEmpty(ext) || path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Inner content enumeration.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(uint root = VSConstants.VSITEMID_ROOT, Func<string, uint, bool> predicate = null)
        {
            var vsProject = this.VsHierarchy as IVsProject;

            // The container filter runs before any path lookup, so rejected items cost no lookup
            // call. Items whose path lookup fails are skipped without error.
            foreach (var itemuid in EnumerateItems(root))
            {
                // apply project/container filter delegate
                if (_predicate(this.VsHierarchy, itemuid))
                {
                    int result;
                    if (vsProject != null)
                    {
                        // IVsProject hierarchies report the document moniker; other hierarchies
                        // fall back to the canonical name.
                        result = vsProject.GetMkDocument(itemuid, out var mkDocument);
                        if (ErrorHandler.Succeeded(result))
                        {
                            if (predicate == null || predicate(mkDocument, itemuid))
                            {
                                yield return mkDocument;
                            }
                        }
                    }
                    else
                    {
                        result = this.VsHierarchy.GetCanonicalName(itemuid, out var path);
                        if (ErrorHandler.Succeeded(result))
                        {
                            if (predicate == null || predicate(path, itemuid))
                            {
                                yield return path;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates all child nodes in the project's hierarchy.
        /// </summary>
        /// <returns>List of file item ids.</returns>
        protected virtual IEnumerable<uint> EnumerateItems(uint root = VSConstants.VSITEMID_ROOT)
        {
            // in PHP, the base class EnumerateItems does not search these kind of items:
            // (VSConstants.ItemTypeGuid.SubProject_guid)
            // (VSConstants.ItemTypeGuid.VirtualFolder_guid)
            // VsProjectConstants.VirtualScriptDocument_Guid

            var parents = new Stack<uint>();
            // Uses an explicit stack instead of recursion. A folder's files are yielded before any
            // subfolder is visited, and subfolders are popped last-pushed first, so the output
            // order is not the tree order.
            parents.Push(root);

            while (parents.Count != 0)
            {
                var parentuid = parents.Pop();

                // Get first child
                if (ErrorHandler.Failed(this.VsHierarchy.GetProperty(parentuid, (int)__VSHPROPID.VSHPROPID_FirstChild, out var itemvalue)))
                {
                    yield break;
                }

                for (;;)
                {
                    // A value that is not a boxed int also ends this sibling chain.
                    if (!(itemvalue is int vsintid))
                    {
                        break;
                    }

                    // Item ids arrive boxed as int. An int -1 reinterprets as 0xFFFFFFFF, which is
                    // VSITEMID_NIL and ends the sibling chain.
                    var itemuid = (uint)vsintid;
                    if (itemuid == VSConstants.VSITEMID_NIL)
                    {
                        break;
                    }

                    // Only physical files and folders count. Other item types, and everything
                    // beneath them, are never visited.
                    if (VsHierarchyItem.TryGetItemType(this.VsHierarchy, itemuid, out var typeGuid))
                    {
                        if (typeGuid == VSConstants.ItemTypeGuid.PhysicalFile_guid)
                        {
                            // Non-member files are skipped, but folders are descended whether or
                            // not they are members.
                            if (!VsHierarchyItem.IsItemExcluded(this.VsHierarchy, itemuid))
                            {
                                yield return itemuid;
                            }
                        }
                        else if (typeGuid == VSConstants.ItemTypeGuid.PhysicalFolder_guid)
                        {
                            // recurse
                            parents.Push(itemuid);
                        }
                    } // ignore errors in GetGuidProperty

                    // next item
                    if (ErrorHandler.Failed(this.VsHierarchy.GetProperty(itemuid, (int)__VSHPROPID.VSHPROPID_NextSibling, out itemvalue)))
                    {
                        break;
                    }
                }
            }
        }
    }
}
