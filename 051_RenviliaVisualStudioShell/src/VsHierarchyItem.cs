/*
 * Wraps one item of an IVsHierarchy, identified by item id, and derives its name, paths, parent
 * chain, project, dirty state and children from hierarchy properties and from the DTE automation
 * object behind VSHPROPID_ExtObject. Property reads go through GetPropHelper or GetProperty, which
 * swallow exceptions and return null, so most getters fall back to an empty string, null,
 * VSITEMID_NIL or false instead of throwing. Item ids that a hierarchy reports boxed as int are
 * turned into uint before use. Navigation members such as Parent, Root, FirstChild and NextSibling
 * create new wrappers each time. The static helpers IsItemExcluded and TryGetItemType test items
 * without a wrapper.
 */
using System;
using System.IO;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using shellInterop = Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Wrapper for IVsHierarchy leaf items.
    /// </summary>
    public sealed class VsHierarchyItem
    {
        /// <summary>
        /// Custom property id passed to GetProperty by IsPublishableHelper. It is not a member of
        /// __VSHPROPID.
        /// </summary>
        const int IsPublishablePropId = 60001;

        private readonly uint _vsitemid;
        private readonly IVsHierarchy _hier;
        /// <summary>
        /// Three-state cache: -1 means not computed yet, 0 false, 1 true. IsFile fills it on first
        /// read, so the type guid is queried once per wrapper instance, not once per item.
        /// </summary>
        private int _isFile = -1;
        /// <summary>
        /// Same three-state cache for IsFolder.
        /// </summary>
        private int _isFolder = -1;

        //  Used in constructing a hierarchy item (normally a child) of a different type than the parent's cache
        //  e.g. the clientX/server-X child of an aspx
        public VsHierarchyItem(uint id, IVsHierarchy hier)
        {
            // Neither argument is validated. A null hierarchy makes the property helpers return
            // null or Guid.Empty, and ProjectFile return an empty string.
            _vsitemid = id;
            _hier = hier;
        }

        /// <summary>Obtains root item from given hierarchy.</summary>
        public VsHierarchyItem(IVsHierarchy hier)
            : this(VSConstants.VSITEMID_ROOT, hier)
        {
        }

        /// <summary>Item Id in the <see cref="Hierarchy"/>.</summary>
        public uint VsItemID => _vsitemid;

        /// <summary>
        /// Gets the wrapped hierarchy.
        /// </summary>
        public IVsHierarchy Hierarchy => _hier;

        /// <summary>
        /// Hierarchy casted as <see cref="IVsUIHierarchy"/>, can be <c>null</c>.
        /// </summary>
        public IVsUIHierarchy UIHierarchy => _hier as IVsUIHierarchy;

        /// <summary>
        /// Reads the DTE "FullPath" property. It is empty when the ext object is neither a Project
        /// nor a ProjectItem, when the lookup throws, or when the value is not a string.
        /// </summary>
        public string FullPath => GetProperty("FullPath") as string ?? string.Empty;

        /// <summary>Gets the project root item.</summary>
        public VsHierarchyItem Root => new VsHierarchyItem(VSConstants.VSITEMID_ROOT, _hier);

        /// <summary>
        /// Reads VSHPROPID_ProjectDir for this item's own id, not the root's, so ProjRelativePath
        /// calls it on Root.
        /// </summary>
        public string ProjectDir => GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_ProjectDir) as string ?? string.Empty;

        public string ProjectHome
        {
            get
            {
                // Prefers the DTE "ProjectHome" property. When that is missing or empty, it falls
                // back to ProjectDir, which may itself be an empty string.
                var projectHome = GetProperty("ProjectHome") as string;
                return string.IsNullOrEmpty(projectHome) ? this.ProjectDir : projectHome;
            }
        }

        public uint ParentId
        {
            get
            {
                var result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_Parent);
                if (result is int)
                {
                    // The unbox-and-cast reinterprets negative ints. For example, a boxed -2
                    // becomes 0xFFFFFFFE, which is VSITEMID_ROOT.
                    return (uint)(int)result; //to support hierarchies exposing VSHPROPID as VT_INT
                }
                if (result is uint)
                {
                    return (uint)result;
                }
                // A failed read or any other value type yields NIL. Parent turns NIL into null,
                // which ends the upward loops in ParentFolder, RelativeUrl and HasAncestor.
                return VSConstants.VSITEMID_NIL;
            }
        }

        public VsHierarchyItem Parent
        {
            get
            {
                uint parentId = ParentId;
                if (parentId != VSConstants.VSITEMID_NIL)
                {
                    return new VsHierarchyItem(parentId, _hier);
                }
                return null;
            }
        }

        public bool IsWebSiteProject
        {
            get
            {
                Project project = this.Project;
                // Kind is compared against the single GUID string in IsWebSiteKind.
                return project != null && IsWebSiteKind(project.Kind);
            }
        }

        public Project Project
        {
            get
            {
                Project project = null;
                // The project is resolved through the root's ProjectItems.ContainingProject, so
                // every item of one hierarchy resolves to the same Project.
                VsHierarchyItem vsRoot = this.Root;
                if (vsRoot != null)
                {
                    ProjectItems projItems = vsRoot.ProjectItems;
                    if (projItems != null)
                    {
                        project = projItems.ContainingProject;
                    }
                }
                return project;
            }
        }

        public ProjectItems ProjectItems
        {
            get
            {
                // The root's ext object is expected to be a Project and any other item's a
                // ProjectItem. The returned collection holds that node's children in the
                // automation model.
                if (this.IsRootNode)
                {
                    if (this.ExtObject is Project project)
                    {
                        return project.ProjectItems;
                    }
                }
                else
                {
                    ProjectItem projItem = this.ProjectItem;
                    if (projItem != null)
                    {
                        return projItem.ProjectItems;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// <see cref="ProjectItem"/> of the given leaf (file) node.
        /// </summary>
        public ProjectItem ProjectItem => this.ExtObject as ProjectItem;

        public bool IsDirty
        {
            get
            {
                ProjectItem projItem = this.ProjectItem;
                if (projItem != null)
                {
                    // An item counts as dirty only when it has an open Document with unsaved
                    // changes. Items without an open document report false.
                    Document doc = projItem.Document;
                    if (doc != null && !doc.Saved)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsExpandable()
        {
            var result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_Expandable);
            // The flag may come boxed as bool or as int, and a non-zero int counts as true. Null
            // and any other type give false.
            return result is bool ? (bool)result : result is int && ((int)result) != 0;
        }

        public VsHierarchyItem ParentFolder
        {
            get
            {
                VsHierarchyItem item = this.Parent;
                // Skips parents that are not physical folders. The root always counts as a folder,
                // so the climb ends at the root at the latest, or earlier when a parent id reads
                // as NIL.
                while (item != null && !item.IsFolder)
                {
                    item = item.Parent;
                }
                return item;
            }
        }

        public string RelativeUrl
        {
            get
            {
                if (IsRootNode)
                {
                    return string.Empty;
                }
                // Joins names upward with '/' and stops below the root. For example, file "a.php"
                // in folder "src" inside folder "lib" gives "lib/src/a.php".
                string url = this.Name;
                VsHierarchyItem parentItem = this.ParentFolder;
                while (parentItem != null && !parentItem.IsRootNode && parentItem.IsFolder)
                {
                    url = parentItem.Name + System.IO.Path.AltDirectorySeparatorChar + url;
                    parentItem = parentItem.ParentFolder;
                }
                return url;
            }
        }

        //  Sharing implementation used in other IVsHierarchy functions
        public Guid GetGuidPropHelper(uint itemid, int propid)
        {
            // Stays Guid.Empty when the hierarchy is null or the call throws. The HRESULT returned
            // by GetGuidProperty is not checked.
            Guid result = Guid.Empty;

            if (_hier != null)
            {
                try
                {
                    _hier.GetGuidProperty(itemid, propid, out result);
                }
                catch (Exception)
                {
                    // Shredder items do not allow a call to get_TypeGuid
                }
            }

            return result;
        }

        public Guid TypeGuid
        {
            get
            {
                return GetGuidPropHelper(_vsitemid, (int)shellInterop.__VSHPROPID.VSHPROPID_TypeGuid);
            }
        }

        public static bool IsWebSiteKind(string kind)
        {
            // Uses ordinal, case-sensitive string equality against one fixed braced GUID string.
            // The same GUID in other letter case or without braces does not match.
            return kind == "{E24C65DC-7377-472b-9ABA-BC803B73C61A}";
        }

        public bool IsRootNode => _vsitemid == VSConstants.VSITEMID_ROOT;

        public bool IsMemberItem
        {
            get
            {
                var result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_IsNonMemberItem);
                // An item counts as a member unless the property reads as boolean true. A failed
                // read (null) or a non-bool value counts as a member.
                return result == null || !(result is bool) || !(bool)result;
            }
        }

        public bool IsFile
        {
            get
            {
                if (_isFile == -1)
                {
                    // A failed type-guid read yields Guid.Empty, which is not the physical-file
                    // guid. That result is cached as 0 for the life of this wrapper.
                    _isFile = TypeGuid.CompareTo(VSConstants.GUID_ItemType_PhysicalFile) == 0 ? 1 : 0;
                }
                return _isFile == 1;
            }
        }

        public bool IsFolder
        {
            get
            {
                if (_isFolder == -1)
                {
                    // The root is a folder whatever its type guid reports. This is what lets
                    // ParentFolder and RelativeUrl stop at the root.
                    _isFolder = IsRootNode ? 1 : TypeGuid.CompareTo(VSConstants.GUID_ItemType_PhysicalFolder) == 0 ? 1 : 0;
                }
                return _isFolder == 1;
            }
        }

        public string ProjRelativePath
        {
            get
            {
                string path = null;
                string projDir = Root.ProjectDir;
                // The trailing backslash is added before the emptiness check. The result stays
                // null when either the project directory or the item's FullPath is empty.
                projDir = PathUtils.EnsureTrailingBackSlash(projDir);
                string fullPath = this.FullPath;
                if (!string.IsNullOrEmpty(projDir) && !string.IsNullOrEmpty(fullPath))
                {
                    path = PathUtils.MakeRelativePath(fullPath, projDir);
                }
                return path;
            }
        }

        public string ProjectFile
        {
            get
            {
                string fileName = string.Empty;
                // Asks for the root's document moniker even when this wrapper is a child item. The
                // HRESULT is ignored, and hierarchies that are not IVsProject yield an empty
                // string.
                if (this._hier is IVsProject)
                {
                    ((IVsProject)_hier).GetMkDocument(VSConstants.VSITEMID_ROOT, out fileName);
                }
                return fileName;
            }
        }

        public string ProjRelativeUrl
        {
            get
            {
                string path = null;
                string projPath = ProjRelativePath;
                if (!string.IsNullOrEmpty(projPath))
                {
                    // Converts DirectorySeparatorChar ('\' on Windows) to '/'. The result is null
                    // whenever ProjRelativePath is null or empty.
                    path = projPath.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                }
                return path;
            }
        }

        public string Name
        {
            get
            {
                object result = this.GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_Name);
                if (result is string str)
                {
                    return str;
                }
                return string.Empty;
            }
        }

        public object ExtObject => GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_ExtObject);

        public EnvDTE.Properties Properties
        {
            get
            {
                object item = this.ExtObject;
                // Only Project and ProjectItem ext objects expose DTE Properties. Anything else,
                // including null, yields null, which makes GetProperty return null.
                if (item is Project)
                {
                    return ((Project)item).Properties;
                }
                else if (item is ProjectItem)
                {
                    return ((ProjectItem)item).Properties;
                }
                return null;
            }
        }

        public object GetProperty(string propName)
        {
            EnvDTE.Properties props = this.Properties;
            if (props != null)
            {
                // Exceptions from Item, such as an unknown property name, are swallowed. Callers
                // therefore cannot tell a missing property from one whose value is null.
                try
                {
                    EnvDTE.Property prop = props.Item(propName);
                    if (prop != null)
                    {
                        return prop.Value;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private object GetPropHelper(shellInterop.__VSHPROPID propid)
        {
            return GetPropHelper(_vsitemid, (int)propid);
        }

        private object GetPropHelper(shellInterop.__VSHPROPID2 propid)
        {
            return GetPropHelper(_vsitemid, (int)propid);
        }

        private object GetPropHelper(uint itemid, int propid)
        {
            try
            {
                if (_hier != null)
                {
                    object result;
                    // The HRESULT is ignored and whatever the out value holds is returned. Only
                    // exceptions or a null hierarchy produce null here.
                    _hier.GetProperty(itemid, propid, out result);
                    return result;
                }
            }
            catch
            {
            }
            return null;
        }

        public uint FirstChildId(bool fVisible)
        {
            object result;
            if (fVisible)
            {
                result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_FirstVisibleChild);
            }
            else
            {
                result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_FirstChild);
            }

            if (result is int)
            {
                // Same int-to-uint normalization as ParentId. Anything that is not an int or uint
                // means there is no child.
                return (uint)(int)result; //to support hierarchies exposing IDs as VT_INT
            }
            if (result is uint)
            {
                return (uint)result;
            }
            return VSConstants.VSITEMID_NIL;
        }

        public VsHierarchyItem FirstChild(bool fVisible)
        {
            uint childId = FirstChildId(fVisible);
            if (childId != VSConstants.VSITEMID_NIL)
            {
                return new VsHierarchyItem(childId, _hier);
            }
            return null;
        }

        public bool HasAncestor(VsHierarchyItem item)
        {
            // Starts from the parent, so an item is never its own ancestor. Only item ids are
            // compared, not hierarchies.
            VsHierarchyItem parent = this.Parent;
            while (parent != null)
            {
                if (parent.VsItemID == item.VsItemID)
                {
                    return true;
                }
                parent = parent.Parent;
            }
            return false;
        }

        public uint NextSiblingId(bool fVisible)
        {
            object result;
            if (fVisible)
            {
                // The visible variant follows VSHPROPID_NextVisibleSibling. Pass the same fVisible
                // used for FirstChild so a walk stays within one view of the tree.
                result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_NextVisibleSibling);
            }
            else
            {
                result = GetPropHelper(shellInterop.__VSHPROPID.VSHPROPID_NextSibling);
            }

            if (result is int)
            {
                return (uint)(int)result; //to support hierarchies exposing IDs as VT_INT
            }
            if (result is uint)
            {
                return (uint)result;
            }
            return VSConstants.VSITEMID_NIL;
        }

        public VsHierarchyItem NextSibling(bool fVisible)
        {
            uint nextId = NextSiblingId(fVisible);
            if (nextId != VSConstants.VSITEMID_NIL)
            {
                return new VsHierarchyItem(nextId, _hier);
            }
            return null;
        }

        public static bool IsItemExcluded(IVsHierarchy project, uint itemId)
        {
            object result;
            // True only when the read succeeds and yields boolean true. Failed reads and non-bool
            // values count as not excluded.
            return ErrorHandler.Succeeded(project.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_IsNonMemberItem, out result))
                && result is bool && (bool)result;
        }

        public static bool TryGetItemType(IVsHierarchy project, uint itemId, out Guid typeGuid)
        {
            typeGuid = Guid.Empty;

            // Root and NIL are rejected before any call, with typeGuid left as Empty. For this
            // reason EnumerateItems never yields the root it starts from.
            if (itemId == VSConstants.VSITEMID_ROOT || itemId == VSConstants.VSITEMID_NIL)
            {
                return false;
            }

            int result = 0;
            try
            {
                result = project.GetGuidProperty(itemId, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // shredder files do not support __VSHPROPID.VSHPROPID_TypeGuid...
                // see: http://connect.microsoft.com/VisualStudio/feedback/ViewFeedback.aspx?FeedbackID=439245
            }
            return ErrorHandler.Succeeded(result);
        }

        public WalkResult WalkDepthFirst(bool fVisible, object param, Func<VsHierarchyItem, object, WalkResult> processItemFunc)
        {
            // A null callback visits nothing and reports Continue.
            if (processItemFunc == null)
            {
                return WalkResult.Continue;
            }

            WalkResult result = processItemFunc(this, param);
            // Any result other than Continue skips this item's children and goes back to the
            // caller. The caller's loop stops early only on Stop, so any other non-Continue value
            // prunes just this subtree and its siblings are still walked.
            if (result != WalkResult.Continue)
            {
                return result;
            }

            // Children are visited only when VSHPROPID_Expandable reads as true.
            if (this.IsExpandable())
            {
                VsHierarchyItem childItem = FirstChild(fVisible);
                while (childItem != null)
                {
                    WalkResult childResult = childItem.WalkDepthFirst(fVisible, param, processItemFunc);
                    if (childResult == WalkResult.Stop)
                    {
                        return childResult;
                    }

                    childItem = childItem.NextSibling(fVisible);
                }
            }

            return WalkResult.Continue;
        }

        public bool IsPublishable => IsPublishableHelper(_hier, _vsitemid);

        public static bool IsPublishableHelper(IVsHierarchy project, uint itemid)
        {
            try
            {
                // The HRESULT is ignored. A non-bool value or an exception makes the item
                // publishable by default.
                project.GetProperty(itemid, IsPublishablePropId, out var result);
                if (result is bool publishable)
                {
                    return publishable;
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// The same item of the same hierarchy (as <see cref="SelectionUtils.SaveSelection"/> looks items up in lists).
        /// </summary>
        public override bool Equals(object obj) => obj is VsHierarchyItem other && other._vsitemid == _vsitemid && ReferenceEquals(other._hier, _hier);

        /// <summary>
        /// Equal wrappers share the id and the same hierarchy reference, so they hash alike. A null
        /// hierarchy contributes 0.
        /// </summary>
        public override int GetHashCode() => unchecked((int)_vsitemid) ^ (_hier?.GetHashCode() ?? 0);
    }
}
