// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the project node, written from the PHP project package's calls and overrides.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using MSBuild = Microsoft.Build.Evaluation;
using MSBuildExecution = Microsoft.Build.Execution;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>Item ids of the nodes of one project; the root has VSITEMID_ROOT.</summary>
    public sealed class ItemIdMap
    {
        private readonly Dictionary<uint, HierarchyNode> _nodes = new Dictionary<uint, HierarchyNode>();
        private uint _next = 1;

        public uint Add(HierarchyNode node)
        {
            if (node is ProjectNode)
            {
                _nodes[VSConstants.VSITEMID_ROOT] = node;
                return VSConstants.VSITEMID_ROOT;
            }
            var id = _next++;
            _nodes[id] = node;
            return id;
        }

        public void Remove(HierarchyNode node) => _nodes.Remove(node.ID);

        public HierarchyNode this[uint itemId] => _nodes.TryGetValue(itemId, out var node) ? node : null;

        public IEnumerable<HierarchyNode> Values => _nodes.Values;
    }

    /// <summary>The status flags of a command on a node.</summary>
    [Flags]
    public enum QueryStatusResult
    {
        NOTSUPPORTED = 0,
        SUPPORTED = 1,
        ENABLED = 2,
        LATCHED = 4,
        NINCHED = 8,
        INVISIBLE = 16,
    }

    /// <summary>
    /// The root of a project tree over an MSBuild project: project properties (read from the
    /// project, written in memory and to the project), the configurations, the site, and the
    /// hierarchy interface the shell talks to.
    /// </summary>
    public abstract class ProjectNode : HierarchyNode, IVsUIHierarchy
    {
        private readonly Dictionary<Type, Guid> _catidMapping = new Dictionary<Type, Guid>();
        private readonly Dictionary<string, string> _propertiesCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<uint, IVsHierarchyEvents> _hierarchyEvents = new Dictionary<uint, IVsHierarchyEvents>();
        private uint _nextEventCookie = 1;
        private MSBuild.Project _buildProject;
        private ServiceProvider _site;
        private ConfigProvider _configProvider;
        private bool _isDirty;

        protected ProjectNode()
        {
            ProjectMgr = this;
            ID = ItemIdMap.Add(this);
            InitializeCATIDs();
        }

        public ItemIdMap ItemIdMap { get; } = new ItemIdMap();

        /// <summary>The MSBuild project behind the node.</summary>
        public MSBuild.Project BuildProject
        {
            get => _buildProject;
            protected set
            {
                _buildProject = value;
                _propertiesCache.Clear();
                CurrentConfig = null;
            }
        }

        /// <summary>The evaluated project of the active configuration.</summary>
        public MSBuildExecution.ProjectInstance CurrentConfig { get; protected set; }

        internal ServiceProvider SiteProvider => _site;

        public ConfigProvider ConfigProvider => _configProvider ?? (_configProvider = CreateConfigProvider());

        public abstract Guid ProjectGuid { get; }

        public abstract string ProjectType { get; }

        public virtual Guid SharedCommandGuid => Guid.Empty;

        public string FileName => _buildProject?.FullPath;

        public string ProjectFile => _buildProject != null ? Path.GetFileName(_buildProject.FullPath) : null;

        /// <summary>The folder of the project file, ending with a separator.</summary>
        public string ProjectFolder
            => _buildProject == null ? null : CommonUtils.EnsureEndSeparator(Path.GetDirectoryName(_buildProject.FullPath));

        /// <summary>The folder the items are relative to: the ProjectHome property, else the project folder.</summary>
        public string ProjectHome
        {
            get
            {
                var home = GetProjectProperty(ProjectFileConstants.ProjectHome);
                if (string.IsNullOrEmpty(home)) return ProjectFolder;
                return CommonUtils.EnsureEndSeparator(CommonUtils.GetAbsoluteFilePath(ProjectFolder ?? string.Empty, home));
            }
        }

        public override string Url => FileName;

        public override string Caption
            => _buildProject == null ? string.Empty : Path.GetFileNameWithoutExtension(_buildProject.FullPath);

        public override Guid ItemTypeGuid => VSConstants.GUID_ItemType_VirtualFolder;

        /// <summary>Whether the project file has changes that are not saved.</summary>
        public bool IsDirty => _isDirty;

        public virtual void SetProjectFileDirty(bool value) => _isDirty = value;

        public ReferenceContainerNode ReferenceContainer { get; private set; }

        /// <summary>Builds the project from its file and creates the nodes of its items.</summary>
        public virtual void Load(string fileName)
        {
            var collection = MSBuild.ProjectCollection.GlobalProjectCollection;
            // Only the references folder and its reference nodes are created here; no nodes are
            // made for Compile, Content or Folder items, unlike the framework's project node,
            // whose load also builds the file and folder nodes of the tree.
            BuildProject = collection.LoadProject(fileName);
            CurrentConfig = BuildProject.CreateProjectInstance();
            ReferenceContainer = CreateReferenceContainerNode();
            if (ReferenceContainer != null) AddChild(ReferenceContainer);
            ProcessReferences();
        }

        /// <summary>
        /// The evaluated value of a project property (null when the property is not set), cached
        /// until <paramref name="resetCache"/> is given or the property is set.
        /// </summary>
        public virtual string GetProjectProperty(string propertyName, bool resetCache = false)
        {
            if (!resetCache && _propertiesCache.TryGetValue(propertyName, out var cached))
            {
                return cached;
            }
            var property = _buildProject?.GetProperty(propertyName);
            var value = property?.EvaluatedValue;
            _propertiesCache[propertyName] = value;
            return value;
        }

        public virtual void SetProjectProperty(string propertyName, string propertyValue)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            if (_buildProject == null) throw new InvalidOperationException("The project is not loaded.");
            if (string.Equals(GetProjectProperty(propertyName, resetCache: true), propertyValue, StringComparison.Ordinal)) return;
            _buildProject.SetProperty(propertyName, propertyValue ?? string.Empty);
            _propertiesCache[propertyName] = propertyValue;
            SetProjectFileDirty(true);
        }

        /// <summary>Registers the COM categories of the browse and automation objects.</summary>
        protected virtual void InitializeCATIDs()
        {
        }

        protected void AddCATIDMapping(Type type, Guid catId) => _catidMapping[type] = catId;

        public Guid GetCATIDForType(Type type) => _catidMapping.TryGetValue(type, out var id) ? id : Guid.Empty;

        public virtual bool IsCodeFile(string fileName) => false;

        /// <summary>Creates the reference nodes of the project's reference items.</summary>
        protected internal virtual void ProcessReferences()
        {
            ReferenceContainer?.LoadReferencesFromBuildProject(_buildProject);
        }

        protected virtual ReferenceContainerNode CreateReferenceContainerNode() => null;

        protected virtual ConfigProvider CreateConfigProvider() => new ConfigProvider(this);

        protected virtual Guid[] GetConfigurationIndependentPropertyPages() => new Guid[0];

        protected virtual Guid[] GetConfigurationDependentPropertyPages() => new Guid[0];

        /// <summary>
        /// The status of a command sent to the project itself; not handled unless a derived
        /// project says so.
        /// </summary>
        protected virtual QueryStatusResult QueryStatusCommandFromOleCommandTarget(Guid cmdGroup, uint cmd, out bool handled)
        {
            handled = false;
            return QueryStatusResult.NOTSUPPORTED;
        }

        /// <summary>The services of the project's site; a derived project adds its own.</summary>
        public virtual int QueryService(ref Guid guidService, out object result)
        {
            result = _site?.GetService(guidService);
            return _site == null ? VSConstants.E_UNEXPECTED : result != null ? VSConstants.S_OK : VSConstants.E_NOINTERFACE;
        }

        /// <summary>Finds the node whose full path is <paramref name="path"/>.</summary>
        public HierarchyNode FindNodeByFullPath(string path)
        {
            foreach (var node in ItemIdMap.Values)
            {
                if (node.Url != null && string.Equals(Path.GetFullPath(node.Url).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return node;
            }
            return null;
        }

        #region IVsUIHierarchy

        /// <summary>
        /// The status of commands on a node: the project's own answer first (for the project node),
        /// then the node's.
        /// </summary>
        public int QueryStatusCommand(uint itemid, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            var node = ItemIdMap[itemid];
            if (node == null) return VSConstants.E_INVALIDARG;
            for (var i = 0; i < cCmds && i < prgCmds.Length; i++)
            {
                var result = QueryStatusResult.NOTSUPPORTED;
                var handled = false;
                if (node == this)
                {
                    result = QueryStatusCommandFromOleCommandTarget(pguidCmdGroup, prgCmds[i].cmdID, out handled);
                }
                if (!handled && ErrorHandler.Failed(node.QueryStatusOnNode(pguidCmdGroup, prgCmds[i].cmdID, pCmdText, ref result)))
                {
                    return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
                }
                prgCmds[i].cmdf = ToOleCmdf(result);
            }
            return VSConstants.S_OK;
        }

        int IVsUIHierarchy.GetProperty(uint itemid, int propid, out object pvar) => ((IVsHierarchy)this).GetProperty(itemid, propid, out pvar);

        int IVsUIHierarchy.SetProperty(uint itemid, int propid, object var) => ((IVsHierarchy)this).SetProperty(itemid, propid, var);

        public int ExecCommand(uint itemid, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            var node = ItemIdMap[itemid];
            return node == null ? VSConstants.E_INVALIDARG : node.ExecCommandOnNode(pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        private static uint ToOleCmdf(QueryStatusResult result)
        {
            uint cmdf = 0;
            if ((result & QueryStatusResult.SUPPORTED) != 0) cmdf |= (uint)OLECMDF.OLECMDF_SUPPORTED;
            if ((result & QueryStatusResult.ENABLED) != 0) cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
            if ((result & QueryStatusResult.LATCHED) != 0) cmdf |= (uint)OLECMDF.OLECMDF_LATCHED;
            if ((result & QueryStatusResult.NINCHED) != 0) cmdf |= (uint)OLECMDF.OLECMDF_NINCHED;
            if ((result & QueryStatusResult.INVISIBLE) != 0) cmdf |= (uint)OLECMDF.OLECMDF_INVISIBLE;
            return cmdf;
        }

        #endregion

        #region IVsHierarchy

        public virtual int SetSite(IOleServiceProvider site)
        {
            _site = site == null ? null : new ServiceProvider(site);
            return VSConstants.S_OK;
        }

        public int GetSite(out IOleServiceProvider ppSP)
        {
            ppSP = _site?.GetService(typeof(IOleServiceProvider)) as IOleServiceProvider;
            return VSConstants.S_OK;
        }

        public int QueryClose(out int pfCanClose)
        {
            pfCanClose = 1;
            return VSConstants.S_OK;
        }

        public virtual int Close()
        {
            foreach (var child in new List<HierarchyNode>(AllChildren)) child.Remove(false);
            if (_buildProject != null)
            {
                MSBuild.ProjectCollection.GlobalProjectCollection.UnloadProject(_buildProject);
                _buildProject = null;
            }
            return VSConstants.S_OK;
        }

        public int GetGuidProperty(uint itemid, int propid, out Guid pguid)
        {
            pguid = Guid.Empty;
            var node = ItemIdMap[itemid];
            if (node == null) return VSConstants.E_INVALIDARG;
            switch ((__VSHPROPID)propid)
            {
                case __VSHPROPID.VSHPROPID_TypeGuid:
                    pguid = node.ItemTypeGuid;
                    return VSConstants.S_OK;
                case __VSHPROPID.VSHPROPID_ProjectIDGuid:
                    pguid = ProjectGuid;
                    return VSConstants.S_OK;
            }
            return VSConstants.DISP_E_MEMBERNOTFOUND;
        }

        public int SetGuidProperty(uint itemid, int propid, ref Guid rguid) => VSConstants.E_NOTIMPL;

        int IVsHierarchy.GetProperty(uint itemid, int propid, out object pvar)
        {
            var node = ItemIdMap[itemid];
            pvar = node?.GetProperty(propid);
            return node == null ? VSConstants.E_INVALIDARG : pvar == null ? VSConstants.DISP_E_MEMBERNOTFOUND : VSConstants.S_OK;
        }

        int IVsHierarchy.SetProperty(uint itemid, int propid, object var)
        {
            var node = ItemIdMap[itemid];
            return node == null ? VSConstants.E_INVALIDARG : node.SetProperty(propid, var);
        }

        public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested)
        {
            ppHierarchyNested = IntPtr.Zero;
            pitemidNested = VSConstants.VSITEMID_NIL;
            return VSConstants.E_FAIL;
        }

        public int GetCanonicalName(uint itemid, out string pbstrName)
        {
            pbstrName = ItemIdMap[itemid]?.Url;
            return pbstrName != null ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int ParseCanonicalName(string pszName, out uint pitemid)
        {
            var node = FindNodeByFullPath(pszName);
            pitemid = node?.ID ?? VSConstants.VSITEMID_NIL;
            return node != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        public int Unused0() => VSConstants.E_NOTIMPL;
        public int Unused1() => VSConstants.E_NOTIMPL;
        public int Unused2() => VSConstants.E_NOTIMPL;
        public int Unused3() => VSConstants.E_NOTIMPL;
        public int Unused4() => VSConstants.E_NOTIMPL;

        public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie)
        {
            // Sinks are only stored here and no event is ever sent to them, unlike the framework,
            // which notifies the advised sinks when items are added, removed or changed.
            pdwCookie = _nextEventCookie++;
            _hierarchyEvents[pdwCookie] = pEventSink;
            return VSConstants.S_OK;
        }

        public int UnadviseHierarchyEvents(uint dwCookie)
        {
            _hierarchyEvents.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        #endregion
    }

    /// <summary>Names of the well-known elements and properties of a project file.</summary>
    public static class ProjectFileConstants
    {
        public const string Configuration = "Configuration";
        public const string Platform = "Platform";
        public const string ProjectTypeGuids = "ProjectTypeGuids";
        public const string ProjectGuid = "ProjectGuid";
        public const string ProjectHome = "ProjectHome";
        public const string Compile = "Compile";
        public const string Content = "Content";
        public const string Folder = "Folder";
        public const string Reference = "Reference";
        public const string ProjectReference = "ProjectReference";
        public const string HintPath = "HintPath";
        public const string SubType = "SubType";
        public const string Link = "Link";
    }
}
