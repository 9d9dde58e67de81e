// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: file and folder nodes, written from the PHP project package's calls and overrides.
using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>A file of the project; its path is the item's include under the project home.</summary>
    public class FileNode : HierarchyNode
    {
        public FileNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public override string Url
        {
            get
            {
                var include = ItemNode.GetMetadata("Include");
                var home = ProjectMgr.ProjectHome ?? string.Empty;
                return Path.IsPathRooted(include) ? include : CommonUtils.GetAbsoluteFilePath(home, include);
            }
        }

        public override string Caption => Path.GetFileName(Url);

        public virtual string FileName => Caption;

        public override Guid ItemTypeGuid => VSConstants.GUID_ItemType_PhysicalFile;

        public override string GetEditLabel() => Caption;

        protected override NodeProperties CreatePropertiesObject() => new FileNodeProperties(this);

        protected override ImageMoniker GetIconMoniker(bool open) => KnownMonikers.Document;
    }

    /// <summary>A file of a file-based project: code files, forms, linked files.</summary>
    public class CommonFileNode : FileNode
    {
        public CommonFileNode(CommonProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public new CommonProjectNode ProjectMgr => (CommonProjectNode)base.ProjectMgr;

        /// <summary>A file outside the project home, shown under its Link metadata.</summary>
        public bool IsLinkFile => !string.IsNullOrEmpty(ItemNode.GetMetadata(ProjectFileConstants.Link));

        public bool IsFormSubType => string.Equals(ItemNode.GetMetadata(ProjectFileConstants.SubType), "Form", StringComparison.OrdinalIgnoreCase);

        protected virtual ImageMoniker CodeFileIconMoniker => KnownMonikers.Document;

        protected virtual ImageMoniker FormFileIconMoniker => KnownMonikers.WindowsForm;

        protected override ImageMoniker GetIconMoniker(bool open)
        {
            if (ItemNode.IsExcluded) return KnownMonikers.HiddenFile;
            if (!File.Exists(Url)) return KnownMonikers.DocumentWarning;
            if (IsFormSubType) return FormFileIconMoniker;
            return ProjectMgr.IsCodeFile(FileName) ? CodeFileIconMoniker : base.GetIconMoniker(open);
        }
    }

    /// <summary>A folder of the project.</summary>
    public class FolderNode : HierarchyNode
    {
        public FolderNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public override string Url
        {
            get
            {
                var include = ItemNode.GetMetadata("Include");
                var home = ProjectMgr.ProjectHome ?? string.Empty;
                return CommonUtils.EnsureEndSeparator(CommonUtils.GetAbsoluteFilePath(home, include));
            }
        }

        public override string Caption => Path.GetFileName(Url.TrimEnd(Path.DirectorySeparatorChar));

        public override Guid ItemTypeGuid => VSConstants.GUID_ItemType_PhysicalFolder;

        public override string GetEditLabel() => Caption;

        protected override NodeProperties CreatePropertiesObject() => new FolderNodeProperties(this);

        protected override ImageMoniker GetIconMoniker(bool open) => open ? KnownMonikers.FolderOpened : KnownMonikers.FolderClosed;
    }

    /// <summary>A folder of a file-based project.</summary>
    public class CommonFolderNode : FolderNode
    {
        public CommonFolderNode(CommonProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public new CommonProjectNode ProjectMgr => (CommonProjectNode)base.ProjectMgr;
    }
}
