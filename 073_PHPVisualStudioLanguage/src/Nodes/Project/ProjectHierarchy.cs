/*
 * Models one project of the solution as a code container that follows its hierarchy. The
 * constructor must run on the UI thread; it reads the project's name, directory and GUID and
 * subscribes to hierarchy events. LoadFiles walks the hierarchy tree from the root and queues
 * every PHP file for parsing. Afterwards, item-added events queue new PHP files and item-deleted
 * events remove nodes. Dispose unsubscribes from the events before the base container is disposed.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// The code of a project of the solution: the PHP files of its hierarchy, followed as items are added and removed.
    /// </summary>
    internal sealed class ProjectHierarchy : VsProjectContainer, IVsHierarchyEvents
    {
        static readonly Guid s_phpProjectKind = new Guid(PHP.VisualStudio.Language.Immutable.Constants.PhpProjectFactoryGuidString);
        static readonly Guid s_phalangerProjectKind = new Guid(PHP.VisualStudio.Language.Immutable.Constants.PhalangerProjectFactoryGuidString);

        uint _eventsCookie;
        /// <summary>
        /// Cached answer of IsPhpProj: null until it is first read, then computed once and reused.
        /// </summary>
        bool? _isPhpProj;

        public ProjectHierarchy(SolutionHierarchy solution, IVsHierarchy hierarchy)
        {
            SolutionHierarchy = solution ?? throw new ArgumentNullException(nameof(solution));
            VsHierarchy = hierarchy ?? throw new ArgumentNullException(nameof(hierarchy));

            ThreadHelper.ThrowIfNotOnUIThread();
            // A project whose name cannot be read gets the empty string, while ProjectDir stays
            // null when the property fails or is not a string.
            ProjectName = GetRootProperty(__VSHPROPID.VSHPROPID_Name) as string ?? string.Empty;
            ProjectDir = GetRootProperty(__VSHPROPID.VSHPROPID_ProjectDir) as string;
            ProjectGuid = Renvilia.VisualStudio.Shell.ShellUtils.GetProjectGuidFromHierarchy(hierarchy);

            // The cookie is kept so that Dispose can unadvise. A failed advise throws, so the
            // constructor never returns an instance that is not subscribed.
            ErrorHandler.ThrowOnFailure(hierarchy.AdviseHierarchyEvents(this, out _eventsCookie));
        }

        /// <summary>The solution the project belongs to.</summary>
        public SolutionHierarchy SolutionHierarchy { get; }

        /// <summary>The project's hierarchy.</summary>
        public IVsHierarchy VsHierarchy { get; }

        /// <summary>The project's GUID in the solution.</summary>
        public Guid ProjectGuid { get; }

        public override string ProjectName { get; }

        public override string ProjectDir { get; }

        /// <summary>Whether the project is a PHP project (and not another project type with some PHP files).</summary>
        public bool IsPhpProj => _isPhpProj ??= Renvilia.VisualStudio.Shell.ShellUtils.GetPhpProject(VsHierarchy) != null;

        /// <summary>Whether <paramref name="project"/> is a PHP project.</summary>
        public static bool IsPhpProjectInternal(EnvDTE.Project project) => IsOfKind(project, s_phpProjectKind);

        /// <summary>Whether <paramref name="project"/> is a Phalanger (PHP compiled to .NET) project.</summary>
        public static bool IsPhalangerProjectInternal(EnvDTE.Project project) => IsOfKind(project, s_phalangerProjectKind);

        static bool IsOfKind(EnvDTE.Project project, Guid kind)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Kind is a GUID string. A null project, or a kind that does not parse as a GUID,
            // counts as not of that kind.
            return project != null && Guid.TryParse(project.Kind, out var guid) && guid == kind;
        }

        /// <summary>
        /// Queues the file <paramref name="path"/> to be parsed into the project, when it is a PHP file.
        /// </summary>
        public void AddFile(string path)
        {
            // Null and non-PHP paths are ignored, so callers can pass any item name.
            if (path != null && SolutionHierarchy.IsPhpFile(path))
            {
                ProcessPhpQueue.Enqueue(path, this, true, ContainerUpdateFlags.None);
            }
        }

        /// <summary>
        /// Queues the PHP files of the hierarchy to be parsed.
        /// </summary>
        public void LoadFiles()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The whole tree is collected first and queued afterwards, so every hierarchy read of
            // the walk finishes before anything is queued.
            var files = new List<string>();
            CollectFiles(VSConstants.VSITEMID_ROOT, files);
            foreach (var file in files)
            {
                ProcessPhpQueue.Enqueue(file, this, false, ContainerUpdateFlags.None);
            }
        }

        void CollectFiles(uint itemid, List<string> files)
        {
            // Every visited item, the root and folders included, is kept only when its canonical
            // name counts as a PHP file. An item whose name cannot be read is skipped, but its
            // children are still visited.
            if (ErrorHandler.Succeeded(VsHierarchy.GetCanonicalName(itemid, out var name)) && SolutionHierarchy.IsPhpFile(name))
            {
                files.Add(name);
            }

            // Depth-first walk: take the first child, then each next sibling until VSITEMID_NIL,
            // recursing into each one.
            for (uint child = GetItemId(itemid, __VSHPROPID.VSHPROPID_FirstChild); child != VSConstants.VSITEMID_NIL; child = GetItemId(child, __VSHPROPID.VSHPROPID_NextSibling))
            {
                CollectFiles(child, files);
            }
        }

        uint GetItemId(uint itemid, __VSHPROPID property)
        {
            // A failed read, a null value or an unexpected type yields VSITEMID_NIL, which ends
            // the sibling loop in CollectFiles. For example, a boxed int -1 becomes 0xFFFFFFFF,
            // which is VSITEMID_NIL itself.
            if (ErrorHandler.Succeeded(VsHierarchy.GetProperty(itemid, (int)property, out var value)) && value != null)
            {
                // the item ids come as int or uint boxed
                return value is int i ? unchecked((uint)i) : value is uint u ? u : VSConstants.VSITEMID_NIL;
            }

            return VSConstants.VSITEMID_NIL;
        }

        object GetRootProperty(__VSHPROPID property)
        {
            // Returns null when the read fails, so the callers' "as" casts treat a failure like a
            // missing value.
            return ErrorHandler.Succeeded(VsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)property, out var value)) ? value : null;
        }

        public override void Dispose()
        {
            // A zero cookie means the events were already unadvised, so a second Dispose skips
            // this step.
            if (_eventsCookie != 0)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                VsHierarchy.UnadviseHierarchyEvents(_eventsCookie);
                _eventsCookie = 0;
            }

            base.Dispose();
        }

        #region IVsHierarchyEvents

        int IVsHierarchyEvents.OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Names that are not PHP files are filtered out by AddFile.
            if (ErrorHandler.Succeeded(VsHierarchy.GetCanonicalName(itemidAdded, out var name)))
            {
                AddFile(name);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Appends, property changes and invalidations need no action here; only single additions
        /// and deletions change the parsed files.
        /// </summary>
        int IVsHierarchyEvents.OnItemsAppended(uint itemidParent) => VSConstants.S_OK;

        int IVsHierarchyEvents.OnItemDeleted(uint itemid)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The node is removed by its canonical name whether or not the item was a PHP file.
            if (ErrorHandler.Succeeded(VsHierarchy.GetCanonicalName(itemid, out var name)) && name != null)
            {
                RemoveNode(name);
            }

            return VSConstants.S_OK;
        }

        int IVsHierarchyEvents.OnPropertyChanged(uint itemid, int propid, uint flags) => VSConstants.S_OK;

        int IVsHierarchyEvents.OnInvalidateItems(uint itemidParent) => VSConstants.S_OK;

        int IVsHierarchyEvents.OnInvalidateIcon(IntPtr hicon) => VSConstants.S_OK;

        #endregion
    }
}
