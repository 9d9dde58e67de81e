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
        /// <summary>
        /// Unlike the framework's OAProject, which implements EnvDTE.Project, this stub implements
        /// no automation interface and only holds the node, so an as-cast of it to EnvDTE.Project
        /// gives null.
        /// </summary>
        public OAProject(ProjectNode project)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
        }

        public ProjectNode Project { get; }
    }

    /// <summary>The automation object of a file node.</summary>
    public class OAFileItem
    {
        /// <summary>
        /// The framework's OAFileItem is an EnvDTE.ProjectItem. This stub implements no automation
        /// interface and offers only Open beyond its two properties.
        /// </summary>
        public OAFileItem(OAProject project, FileNode node)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
            Node = node ?? throw new ArgumentNullException(nameof(node));
        }

        public OAProject Project { get; }

        public FileNode Node { get; }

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
        /// <summary>
        /// The framework's class implements VSLangProj.Reference. This stub implements no
        /// interface, so its members can be reached only through this type.
        /// </summary>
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
    }

    /// <summary>
    /// The settings of the active configuration of a project, for automation: each setting is the
    /// project property of the same name.
    /// </summary>
    public class OAProjectConfigurationProperties : VSLangProj.ProjectConfigurationProperties
    {
        private readonly ProjectNode _project;

        public OAProjectConfigurationProperties(ProjectNode project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        private bool GetBool(string name)
            => bool.TryParse(_project.GetProjectProperty(name, true), out var value) && value;

        private uint GetUInt(string name)
            => uint.TryParse(_project.GetProjectProperty(name, true), out var value) ? value : 0u;

        private T GetEnum<T>(string name) where T : struct
            => Enum.TryParse<T>(_project.GetProjectProperty(name, true), out var value) ? value : default(T);

        /// <summary>The project has no automation extenders.</summary>
        public object get_Extender(string extenderName) => null;

        public string __id => _project.Caption;
        public bool DebugSymbols
        {
            get => GetBool("DebugSymbols");
            set => _project.SetProjectProperty("DebugSymbols", value.ToString());
        }

        public bool DefineDebug
        {
            get => GetBool("DefineDebug");
            set => _project.SetProjectProperty("DefineDebug", value.ToString());
        }

        public bool DefineTrace
        {
            get => GetBool("DefineTrace");
            set => _project.SetProjectProperty("DefineTrace", value.ToString());
        }

        public string OutputPath
        {
            get => _project.GetProjectProperty("OutputPath", true);
            set => _project.SetProjectProperty("OutputPath", value);
        }

        public string IntermediatePath
        {
            get => _project.GetProjectProperty("IntermediatePath", true);
            set => _project.SetProjectProperty("IntermediatePath", value);
        }

        public string DefineConstants
        {
            get => _project.GetProjectProperty("DefineConstants", true);
            set => _project.SetProjectProperty("DefineConstants", value);
        }

        public bool RemoveIntegerChecks
        {
            get => GetBool("RemoveIntegerChecks");
            set => _project.SetProjectProperty("RemoveIntegerChecks", value.ToString());
        }

        public uint BaseAddress
        {
            get => GetUInt("BaseAddress");
            set => _project.SetProjectProperty("BaseAddress", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public bool AllowUnsafeBlocks
        {
            get => GetBool("AllowUnsafeBlocks");
            set => _project.SetProjectProperty("AllowUnsafeBlocks", value.ToString());
        }

        public bool CheckForOverflowUnderflow
        {
            get => GetBool("CheckForOverflowUnderflow");
            set => _project.SetProjectProperty("CheckForOverflowUnderflow", value.ToString());
        }

        public string DocumentationFile
        {
            get => _project.GetProjectProperty("DocumentationFile", true);
            set => _project.SetProjectProperty("DocumentationFile", value);
        }

        public bool Optimize
        {
            get => GetBool("Optimize");
            set => _project.SetProjectProperty("Optimize", value.ToString());
        }

        public bool IncrementalBuild
        {
            get => GetBool("IncrementalBuild");
            set => _project.SetProjectProperty("IncrementalBuild", value.ToString());
        }

        public string StartProgram
        {
            get => _project.GetProjectProperty("StartProgram", true);
            set => _project.SetProjectProperty("StartProgram", value);
        }

        public string StartWorkingDirectory
        {
            get => _project.GetProjectProperty("StartWorkingDirectory", true);
            set => _project.SetProjectProperty("StartWorkingDirectory", value);
        }

        public string StartURL
        {
            get => _project.GetProjectProperty("StartURL", true);
            set => _project.SetProjectProperty("StartURL", value);
        }

        public string StartPage
        {
            get => _project.GetProjectProperty("StartPage", true);
            set => _project.SetProjectProperty("StartPage", value);
        }

        public string StartArguments
        {
            get => _project.GetProjectProperty("StartArguments", true);
            set => _project.SetProjectProperty("StartArguments", value);
        }

        public bool StartWithIE
        {
            get => GetBool("StartWithIE");
            set => _project.SetProjectProperty("StartWithIE", value.ToString());
        }

        public bool EnableASPDebugging
        {
            get => GetBool("EnableASPDebugging");
            set => _project.SetProjectProperty("EnableASPDebugging", value.ToString());
        }

        public bool EnableASPXDebugging
        {
            get => GetBool("EnableASPXDebugging");
            set => _project.SetProjectProperty("EnableASPXDebugging", value.ToString());
        }

        public bool EnableUnmanagedDebugging
        {
            get => GetBool("EnableUnmanagedDebugging");
            set => _project.SetProjectProperty("EnableUnmanagedDebugging", value.ToString());
        }

        public VSLangProj.prjStartAction StartAction
        {
            get => GetEnum<VSLangProj.prjStartAction>("StartAction");
            set => _project.SetProjectProperty("StartAction", value.ToString());
        }

        public object ExtenderNames => new object[0];
        public string ExtenderCATID => null;
        public VSLangProj.prjWarningLevel WarningLevel
        {
            get => GetEnum<VSLangProj.prjWarningLevel>("WarningLevel");
            set => _project.SetProjectProperty("WarningLevel", value.ToString());
        }

        public bool TreatWarningsAsErrors
        {
            get => GetBool("TreatWarningsAsErrors");
            set => _project.SetProjectProperty("TreatWarningsAsErrors", value.ToString());
        }

        public bool EnableSQLServerDebugging
        {
            get => GetBool("EnableSQLServerDebugging");
            set => _project.SetProjectProperty("EnableSQLServerDebugging", value.ToString());
        }

        public uint FileAlignment
        {
            get => GetUInt("FileAlignment");
            set => _project.SetProjectProperty("FileAlignment", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public bool RegisterForComInterop
        {
            get => GetBool("RegisterForComInterop");
            set => _project.SetProjectProperty("RegisterForComInterop", value.ToString());
        }

        public string ConfigurationOverrideFile
        {
            get => _project.GetProjectProperty("ConfigurationOverrideFile", true);
            set => _project.SetProjectProperty("ConfigurationOverrideFile", value);
        }

        public bool RemoteDebugEnabled
        {
            get => GetBool("RemoteDebugEnabled");
            set => _project.SetProjectProperty("RemoteDebugEnabled", value.ToString());
        }

        public string RemoteDebugMachine
        {
            get => _project.GetProjectProperty("RemoteDebugMachine", true);
            set => _project.SetProjectProperty("RemoteDebugMachine", value);
        }
    }
}
