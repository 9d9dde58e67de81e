// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the node tree that the PHP project package builds on, written from that package's calls.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>
    /// A node of the project tree: parent, first child and next sibling, an item id, a caption, and
    /// properties kept in a dictionary by property id.
    /// </summary>
    public abstract class HierarchyNode
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();
        private NodeProperties _nodeProperties;

        protected HierarchyNode()
        {
        }

        protected HierarchyNode(ProjectNode root, ProjectElement element)
        {
            ProjectMgr = root ?? throw new ArgumentNullException(nameof(root));
            ItemNode = element;
            ID = root.ItemIdMap.Add(this);
        }

        public ProjectNode ProjectMgr { get; protected set; }

        public ProjectElement ItemNode { get; protected set; }

        /// <summary>The services of the project's site.</summary>
        public Microsoft.VisualStudio.Shell.ServiceProvider Site => ProjectMgr?.SiteProvider;

        public uint ID { get; protected set; } = VSConstants.VSITEMID_NIL;

        public HierarchyNode Parent { get; set; }

        public HierarchyNode FirstChild { get; set; }

        public HierarchyNode LastChild { get; set; }

        public HierarchyNode NextSibling { get; set; }

        public IEnumerable<HierarchyNode> AllChildren
        {
            get
            {
                for (var n = FirstChild; n != null; n = n.NextSibling) yield return n;
            }
        }

        /// <summary>The full path (or moniker) of the node.</summary>
        public abstract string Url { get; }

        /// <summary>The text shown in the tree.</summary>
        public abstract string Caption { get; }

        public abstract Guid ItemTypeGuid { get; }

        public virtual string FullPathToChildren => Url;

        public virtual bool IsNonMemberItem => ItemNode != null && ItemNode.IsExcluded;

        public virtual VsStateIcon StateIconIndex => VsStateIcon.STATEICON_NOSTATEICON;

        public NodeProperties NodeProperties => _nodeProperties ?? (_nodeProperties = CreatePropertiesObject());

        public virtual void AddChild(HierarchyNode node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            node.Parent = this;
            node.NextSibling = null;
            if (LastChild != null)
            {
                LastChild.NextSibling = node;
            }
            else
            {
                FirstChild = node;
            }
            LastChild = node;
        }

        public virtual void RemoveChild(HierarchyNode node)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            HierarchyNode prev = null;
            for (var n = FirstChild; n != null; prev = n, n = n.NextSibling)
            {
                if (n != node) continue;
                if (prev == null) FirstChild = n.NextSibling; else prev.NextSibling = n.NextSibling;
                if (LastChild == n) LastChild = prev;
                n.Parent = null;
                n.NextSibling = null;
                return;
            }
        }

        protected virtual NodeProperties CreatePropertiesObject() => null;

        /// <summary>
        /// A property of the node by its __VSHPROPID; ids the node does not compute itself come
        /// from the node's dictionary.
        /// </summary>
        public virtual object GetProperty(int propId)
        {
            switch ((__VSHPROPID)propId)
            {
                case __VSHPROPID.VSHPROPID_Name:
                case __VSHPROPID.VSHPROPID_Caption:
                    return Caption;
                case __VSHPROPID.VSHPROPID_Parent:
                    return Parent == null ? unchecked((int)VSConstants.VSITEMID_NIL) : (object)unchecked((int)Parent.ID);
                case __VSHPROPID.VSHPROPID_FirstChild:
                case __VSHPROPID.VSHPROPID_FirstVisibleChild:
                    return FirstChild == null ? unchecked((int)VSConstants.VSITEMID_NIL) : (object)unchecked((int)FirstChild.ID);
                case __VSHPROPID.VSHPROPID_NextSibling:
                case __VSHPROPID.VSHPROPID_NextVisibleSibling:
                    return NextSibling == null ? unchecked((int)VSConstants.VSITEMID_NIL) : (object)unchecked((int)NextSibling.ID);
                case __VSHPROPID.VSHPROPID_Expandable:
                    return FirstChild != null;
                case __VSHPROPID.VSHPROPID_BrowseObject:
                    return NodeProperties;
                case __VSHPROPID.VSHPROPID_ExtObject:
                    return GetAutomationObject();
                case __VSHPROPID.VSHPROPID_EditLabel:
                    return GetEditLabel();
                case __VSHPROPID.VSHPROPID_IsNonMemberItem:
                    return IsNonMemberItem;
            }
            return _properties.TryGetValue(propId, out var value) ? value : null;
        }

        public virtual int SetProperty(int propid, object value)
        {
            _properties[propid] = value;
            return VSConstants.S_OK;
        }

        public virtual object GetAutomationObject() => null;

        public virtual string GetEditLabel() => null;

        protected virtual ImageMoniker GetIconMoniker(bool open) => default(ImageMoniker);

        /// <summary>Runs the node's default action (open, expand ...); nothing by default.</summary>
        protected virtual void DoDefaultAction()
        {
        }

        /// <summary>Runs a command on the node; commands the node does not know are not supported.</summary>
        internal virtual int ExecCommandOnNode(Guid cmdGroup, uint cmd, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
            => (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;

        /// <summary>The status of a command on the node; commands the node does not know are not supported.</summary>
        internal virtual int QueryStatusOnNode(Guid cmdGroup, uint cmd, IntPtr pCmdText, ref QueryStatusResult result)
            => (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;

        public virtual void Remove(bool removeFromStorage)
        {
            foreach (var child in new List<HierarchyNode>(AllChildren)) child.Remove(removeFromStorage);
            Parent?.RemoveChild(this);
            if (ProjectMgr != null && ID != VSConstants.VSITEMID_NIL) ProjectMgr.ItemIdMap.Remove(this);
            if (removeFromStorage) ItemNode?.RemoveFromProjectFile();
        }

        public override string ToString() => Caption;
    }
}
