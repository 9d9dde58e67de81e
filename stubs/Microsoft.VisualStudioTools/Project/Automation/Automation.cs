// A stand-in for the IDE's project framework (Microsoft.VisualStudioTools.Project.Automation), which no
// registry serves: the automation objects of nodes, written from the PHP project package's calls and
// overrides (the members that package uses, not the whole automation model).
using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudioTools.Project.Automation
{
    /// <summary>The automation object of a project node.</summary>
    public class OAProject
    {
        public OAProject(ProjectNode project)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
        }

        public ProjectNode Project { get; }

        public virtual string Name => Project.Caption;

        public virtual string FullName => Project.Url;

        public virtual string FileName => Project.Url;
    }

    /// <summary>The automation object of a file node.</summary>
    public class OAFileItem
    {
        public OAFileItem(OAProject project, FileNode node)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
            Node = node ?? throw new ArgumentNullException(nameof(node));
        }

        public OAProject Project { get; }

        public FileNode Node { get; }

        public virtual string Name => Node.Caption;

        /// <summary>Opens the file in the view <paramref name="viewKind"/> (a logical view GUID) and returns its window.</summary>
        public virtual EnvDTE.Window Open(string viewKind)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var logicalView = string.IsNullOrEmpty(viewKind) ? Guid.Empty : new Guid(viewKind);
            VsShellUtilities.OpenDocument(Node.ProjectMgr.Site, Node.Url, logicalView, out _, out _, out IVsWindowFrame frame);
            if (frame != null && Microsoft.VisualStudio.ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_ExtWindowObject, out var window)))
            {
                return window as EnvDTE.Window;
            }
            return null;
        }
    }

    /// <summary>The automation object of a reference node.</summary>
    public class OAReferenceBase
    {
        public OAReferenceBase(ReferenceNode referenceNode)
        {
            BaseReferenceNode = referenceNode ?? throw new ArgumentNullException(nameof(referenceNode));
        }

        public ReferenceNode BaseReferenceNode { get; }

        public virtual string Name => BaseReferenceNode.Caption;

        public virtual string Identity => BaseReferenceNode.Caption;

        public virtual string Path => BaseReferenceNode.Url;

        public virtual string Culture => string.Empty;

        public virtual string Version => string.Empty;

        public virtual VSLangProj.prjReferenceType Type => VSLangProj.prjReferenceType.prjReferenceTypeAssembly;

        public virtual string Description => Name;

        /// <summary>Removes the reference from the project.</summary>
        public virtual void Remove() => BaseReferenceNode.Remove(true);
    }

    /// <summary>The settings of the active configuration of a project, for automation.</summary>
    public class OAProjectConfigurationProperties
    {
        private readonly ProjectNode _project;

        public OAProjectConfigurationProperties(ProjectNode project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        public string OutputPath
        {
            get => _project.GetProjectProperty("OutputPath", true);
            set => _project.SetProjectProperty("OutputPath", value);
        }

        public string StartArguments
        {
            get => _project.GetProjectProperty("StartArguments", true);
            set => _project.SetProjectProperty("StartArguments", value);
        }

        public string StartWorkingDirectory
        {
            get => _project.GetProjectProperty("StartWorkingDirectory", true);
            set => _project.SetProjectProperty("StartWorkingDirectory", value);
        }
    }
}
