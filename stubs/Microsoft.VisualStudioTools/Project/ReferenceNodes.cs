// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project), which no registry
// serves: the references folder and its nodes, written from the PHP project package's calls and overrides.
using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using MSBuild = Microsoft.Build.Evaluation;

namespace Microsoft.VisualStudioTools.Project
{
    /// <summary>Shows why a reference cannot be added.</summary>
    public delegate void CannotAddReferenceErrorMessage();

    /// <summary>The "References" folder: one child per reference item of the project.</summary>
    public class ReferenceContainerNode : HierarchyNode
    {
        public const string ReferencesNodeVirtualName = "References";

        public ReferenceContainerNode(ProjectNode root)
            : base(root, new ProjectElement(root, ReferencesNodeVirtualName, null))
        {
        }

        public override string Url => ReferencesNodeVirtualName;

        public override string Caption => ReferencesNodeVirtualName;

        public override Guid ItemTypeGuid => VSConstants.GUID_ItemType_VirtualFolder;

        /// <summary>Creates a node for each Reference and ProjectReference item.</summary>
        public virtual void LoadReferencesFromBuildProject(MSBuild.Project buildProject)
        {
            if (buildProject == null) return;
            foreach (var item in buildProject.Items)
            {
                ReferenceNode node = null;
                if (item.ItemType == ProjectFileConstants.Reference)
                {
                    node = CreateAssemblyReferenceNode(new ProjectElement(ProjectMgr, item));
                }
                else if (item.ItemType == ProjectFileConstants.ProjectReference)
                {
                    node = CreateProjectReferenceNode(new ProjectElement(ProjectMgr, item));
                }
                if (node != null) AddChild(node);
            }
        }

        protected virtual ProjectReferenceNode CreateProjectReferenceNode(ProjectElement element)
            => new ProjectReferenceNode(ProjectMgr, element);

        protected virtual ProjectReferenceNode CreateProjectReferenceNode(VSCOMPONENTSELECTORDATA selectorData)
            => new ProjectReferenceNode(ProjectMgr, selectorData.bstrTitle, selectorData.bstrFile, selectorData.bstrProjRef);

        protected virtual AssemblyReferenceNode CreateAssemblyReferenceNode(ProjectElement element)
            => new AssemblyReferenceNode(ProjectMgr, element);
    }

    /// <summary>A reference of the project.</summary>
    public abstract class ReferenceNode : HierarchyNode
    {
        protected ReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
        }

        public override string Url => ItemNode.GetMetadata("Include");

        public override string Caption => Path.GetFileNameWithoutExtension(Url);

        public override Guid ItemTypeGuid => VSConstants.GUID_ItemType_VirtualFolder;

        protected override NodeProperties CreatePropertiesObject() => new ReferenceNodeProperties(this);

        /// <summary>Whether the reference may be added; a reference already in the project may not.</summary>
        protected virtual bool CanAddReference(out CannotAddReferenceErrorMessage errorHandler)
        {
            errorHandler = null;
            if (Parent == null) return true;
            foreach (var sibling in Parent.AllChildren)
            {
                if (sibling != this && sibling is ReferenceNode && string.Equals(sibling.Url, Url, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>A reference to an assembly, by path or by name.</summary>
    public class AssemblyReferenceNode : ReferenceNode
    {
        private readonly string _assemblyPath;

        public AssemblyReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
            _assemblyPath = element.GetMetadata(ProjectFileConstants.HintPath);
        }

        public AssemblyReferenceNode(ProjectNode root, string assemblyPath)
            : base(root, new ProjectElement(root, Path.GetFileNameWithoutExtension(assemblyPath), ProjectFileConstants.Reference))
        {
            _assemblyPath = assemblyPath;
            ItemNode.SetMetadata(ProjectFileConstants.HintPath, assemblyPath);
        }

        public override string Url => string.IsNullOrEmpty(_assemblyPath) ? ItemNode.GetMetadata("Include") : _assemblyPath;

        public override string Caption => ItemNode.GetMetadata("Include").Split(',')[0];
    }

    /// <summary>A reference to another project of the solution.</summary>
    public class ProjectReferenceNode : ReferenceNode
    {
        public ProjectReferenceNode(ProjectNode root, ProjectElement element)
            : base(root, element)
        {
            ReferencedProjectName = element.GetMetadata("Name");
            var projectGuid = element.GetMetadata("Project");
            if (Guid.TryParse(projectGuid, out var guid)) ReferencedProjectGuid = guid;
        }

        public ProjectReferenceNode(ProjectNode root, string referencedProjectName, string projectPath, string projectReference)
            : base(root, new ProjectElement(root, projectPath, ProjectFileConstants.ProjectReference))
        {
            ReferencedProjectName = referencedProjectName;
            // projectReference is "{guid}|path..."
            var guidEnd = projectReference?.IndexOf('|') ?? -1;
            if (guidEnd > 0 && Guid.TryParse(projectReference.Substring(0, guidEnd), out var guid)) ReferencedProjectGuid = guid;
            ItemNode.SetMetadata("Name", referencedProjectName);
            ItemNode.SetMetadata("Project", ReferencedProjectGuid.ToString("B"));
        }

        public string ReferencedProjectName { get; }

        public Guid ReferencedProjectGuid { get; }

        public override string Caption => string.IsNullOrEmpty(ReferencedProjectName) ? base.Caption : ReferencedProjectName;

        protected override NodeProperties CreatePropertiesObject() => new ProjectReferencesProperties(this);

        /// <summary>A project cannot reference itself.</summary>
        protected override bool CanAddReference(out CannotAddReferenceErrorMessage errorHandler)
        {
            // Only a direct self-reference is refused here and the error handler stays null,
            // unlike the framework's project reference node, which also refuses references that
            // would close a cycle through other projects and hands back a handler that shows the
            // circular-reference message.
            if (ReferencedProjectGuid != Guid.Empty && ReferencedProjectGuid == ProjectMgr.ProjectGuid)
            {
                errorHandler = null;
                return false;
            }
            return base.CanAddReference(out errorHandler);
        }
    }
}
